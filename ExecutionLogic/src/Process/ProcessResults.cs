/*
 * Result records that the copy, verification and repair steps report per file or folder. Successes
 * and failures are told apart by whether they implement IProcessSucces or IProcessFailure. Copy
 * file results carry the size, attributes and the read and write hashes. The verification queue is
 * later built from the copy successes.
 */
using IBusinessLogic;
using IBusinessLogic.Entities.Process;
using IBusinessLogic.Types;
using System;

namespace ExecutionLogic.Process
{
    /// <summary>
    /// Abstract with a protected constructor, so only the concrete results below are created.
    /// Derived constructors fill Source and Message.
    /// </summary>
    public abstract class ProcessResultBase
    {
        public string Source { get; set; }

        public TimeSpan Elapsed { get; set; }

        public string Message { get; set; }

        protected ProcessResultBase()
        {
        }
    }

    #region Copy File Results

    /// <summary>
    /// Hashes are not constructor parameters, so HashRead and HashWrite stay unset here. Only
    /// CopyFileResultFailure fills them itself.
    /// </summary>
    public class CopyFileResultBase : ProcessResultBase
    {
        public HashTypeEnum HashType;
        /// <summary>
        /// When a copy success is queued for verification, HashRead becomes the expected hash.
        /// </summary>
        public string HashRead;
        public string HashWrite;
        public long BytesProcessed;
        public bool Hidden;
        public DateTime LastWriteTime;
        public string Extension;
        public string Destination;

        public CopyFileResultBase(string source, string destination, long bytesProcessed, bool hidden,
            DateTime lastWriteTime, string extension, HashTypeEnum hashType)
        {
            Source = source;
            Destination = destination;
            BytesProcessed = bytesProcessed;
            Hidden = hidden;
            LastWriteTime = lastWriteTime;
            Extension = extension;
            HashType = hashType;
        }
    }

    public class CopyFileResultSucces : CopyFileResultBase, IProcessSucces
    {
        public CopyFileResultSucces(string source, string destination, long bytesProcessed, bool hidden,
            DateTime lastWriteTime, string extension, HashTypeEnum hashType)
            : base(source, destination, bytesProcessed, hidden, lastWriteTime, extension, hashType)
        {
        }
    }

    /// <summary>
    /// Derives from the success type, so an "as CopyFileResultSucces" test also matches skipped
    /// files; CreateVerificationQueue has to exclude them explicitly.
    /// </summary>
    public class CopyFileResultSkipped : CopyFileResultSucces
    {
        public CopyFileResultSkipped(string source, string destination, long bytesProcessed, bool hidden,
            DateTime lastWriteTime, string extension, HashTypeEnum hashType)
            : base(source, destination, bytesProcessed, hidden, lastWriteTime, extension, hashType)
        {
        }
    }

    public class CopyDirectoryResultSucces : ProcessResultBase, IProcessSucces
    {
        public string Destination;

        public CopyDirectoryResultSucces(string source, string destination)
        {
            Source = source;
            Destination = destination;
        }
    }

    public class CopyDirectoryResultFailure : ProcessResultBase, IProcessFailure
    {
        public CopyDirectoryFailureReason Reason;
        public string Destination;
        public int ErrorNumber;

        /// <summary>
        /// ErrorNumber is -1 when no error code is supplied, and message defaults to empty.
        /// </summary>
        public CopyDirectoryResultFailure(string source, string destination, CopyDirectoryFailureReason reason,
            string message = "", int errorNumber = -1)
        {
            Source = source;
            Destination = destination;
            Reason = reason;
            Message = message;
            ErrorNumber = errorNumber;
        }
    }

    public class CopyFileResultFailure : CopyFileResultBase, IProcessFailure
    {
        public CopyFileFailureReason Reason;
        public bool FailedOnSource;
        public int ErrorNumber;

        public CopyFileResultFailure(string source, string destination, long bytesProcessed, bool hidden,
            DateTime lastWriteTime, string extension, CopyFileFailureReason reason, HashTypeEnum hashType,
            bool failedOnSource, string message = "", int errorNumber = -1)
            : base(source, destination, bytesProcessed, hidden, lastWriteTime, extension, hashType)
        {
            Reason = reason;
            FailedOnSource = failedOnSource;
            Message = message;
            ErrorNumber = errorNumber;
            // A failed copy has no real hash, so both hashes become zeros as long as that
            // algorithm's hex digest: 32 characters for MD5, 40 for SHA1 and 16 for XXH64. Any
            // other type gives empty strings.
            switch (hashType)
            {
                case HashTypeEnum.MD5:
                    HashRead = @"00000000000000000000000000000000";
                    HashWrite = @"00000000000000000000000000000000";
                    break;
                case HashTypeEnum.SHA1:
                    HashRead = @"0000000000000000000000000000000000000000";
                    HashWrite = @"0000000000000000000000000000000000000000";
                    break;
                case HashTypeEnum.XXH64:
                    HashRead = @"0000000000000000";
                    HashWrite = @"0000000000000000";
                    break;
                default:
                    HashRead = string.Empty;
                    HashWrite = string.Empty;
                    break;
            }
        }
    }

    #endregion

    #region Verification Results

    /// <summary>
    /// Verification results set Source, Hash and BytesProcessed through object initializers rather
    /// than the constructor.
    /// </summary>
    public class VerificationResultBase : ProcessResultBase
    {
        public string Hash { get; set; }

        public long BytesProcessed { get; set; }

        public VerificationResultBase()
        {
        }
    }

    public class VerificationResultSucces : VerificationResultBase, IProcessSucces
    {
        public VerificationResultSucces(string message = "")
        {
            Message = message;
        }
    }

    /// <summary>
    /// Only failures carry Extension, copied from the reader's file result in
    /// ProcessIThreadProcessResult.
    /// </summary>
    public class VerificationResultFailure : VerificationResultBase, IProcessFailure
    {
        public VerificationFailureReason Reason;

        public string Extension { get; set; }

        public VerificationResultFailure(VerificationFailureReason reason, string message = "")
        {
            Reason = reason;
            Message = message;
        }
    }

    #endregion

    #region RepairResults

    /// <summary>
    /// Reuses the copy result fields, so a repair success reports source, destination, size and
    /// hashes like a copy.
    /// </summary>
    public class RepairResultSucces : CopyFileResultBase, IProcessSucces
    {
        public RepairResultSucces(string source, string destination, long bytesProcessed, bool hidden,
            DateTime lastWriteTime, string extension, HashTypeEnum hashType) : base(source,
            destination, bytesProcessed, hidden, lastWriteTime, extension, hashType)
        {
        }
    }

    public class RepairResultFailure : ProcessResultBase, IProcessFailure
    {
        public RepairFailureReason Reason;

        public RepairResultFailure(RepairFailureReason reason, string message = "")
        {
            Reason = reason;
            Message = message;
        }
    }

    #endregion
}
