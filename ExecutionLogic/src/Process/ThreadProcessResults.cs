/*
 * Plain result carriers that worker threads store in the shared per-file result slots. In
 * verification, slot 0 holds the reader's file result and slot 1 the hash result.
 * VerificationLogic then turns these into a verification result.
 */
using IBusinessLogic.Entities.Process;
using System;

namespace ExecutionLogic.Process
{
    public class FolderProcessResult : IThreadProcessResult
    {
        public string Target;

        public FolderProcessResult()
        {
        }
    }

    public class FileProcessResult : IThreadProcessResult
    {
        public string Target;
        public long BytesProcessed;
        public bool Hidden;
        public DateTime LastWriteTime;
        public string Extension;

        public FileProcessResult()
        {
        }
    }

    public class FolderProcessSucces : FolderProcessResult
    {
        public bool Skipped;

        public FolderProcessSucces()
        {
        }
    }

    public class FolderProcessFailure : FolderProcessResult
    {
        public string Message;
        public Exception Exception;

        public FolderProcessFailure()
        {
        }
    }

    public class FileProcessSucces : FileProcessResult
    {
        public bool Skipped;

        public FileProcessSucces()
        {
        }
    }

    public class FileProcessFailure : FileProcessResult
    {
        public string Message;
        public Exception Exception;

        public FileProcessFailure()
        {
        }
    }

    public class HashProcessSucces : IThreadProcessResult
    {
        public string Hash;

        public HashProcessSucces()
        {
        }
    }

    public class HashProcessFailure : IThreadProcessResult
    {
        public string Hash;
        public string Message;
        public Exception Exception;

        public HashProcessFailure()
        {
            // Starts empty, so a hash failure still reports a non-null Hash when no hash was
            // stored.
            Hash = string.Empty;
        }
    }
}
