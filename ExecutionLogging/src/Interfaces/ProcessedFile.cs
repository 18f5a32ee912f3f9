using IBusinessLogic.Types;
using System;

namespace ExecutionLogging.Interfaces
{
    /// <summary>
    /// One file entry in a ProcessReport, used for copied, skipped and failed files alike.
    /// </summary>
    internal class ProcessedFile
    {
        public ProcessedFile()
        {
        }

        public ProcessedFile(string fileNameSource, string fileNameDestination, long fileSize, DateTime lastModification, string sourceHash, string copyHash, HashTypeEnum hashType)
        {
            FileNameSource = fileNameSource;
            // FullPathName keeps the whole destination path. FileNameDestination below is cut down
            // to the bare file name.
            FullPathName = fileNameDestination;
            FileNameDestination = fileNameDestination;
            // A null or whitespace destination is stored unchanged rather than passed to
            // GetFileName.
            if (!String.IsNullOrWhiteSpace(FileNameDestination))
            {
                FileNameDestination = LongPath.Path.GetFileName(fileNameDestination);
            }
            FileSize = fileSize;
            LastModification = lastModification;
            SourceHash = sourceHash;
            CopyHash = copyHash;
            // Local time when this entry was created, not when the file was copied.
            ProcessDate = DateTime.Now;
            UsedHashType = hashType;
        }

        /// <summary>
        /// Sets FailureReason. Entries without it count as skipped-existing in ProcessReport.
        /// </summary>
        public ProcessedFile(string fileNameSource, string fileNameDestination, long fileSize, DateTime lastModification, string sourceHash, string copyHash, HashTypeEnum hashType, CopyFileFailureReason failureReason, string errorMessage) 
            : this(fileNameSource, fileNameDestination, fileSize, lastModification, sourceHash, copyHash, hashType) 
        {
            FailureReason = failureReason;
            ErrorMessage = errorMessage;
        }

        /// <summary>
        /// Unlike the other fields, Index and CopyHash can still be changed after construction.
        /// </summary>
        public int Index { get; set; }
        public string CopyHash { get; set; }

        public string FileNameSource
        {
            get;
            private set;
        }
        public string FileNameDestination 
        { 
            get;
            private set;
        }

        public long FileSize 
        { 
            get; 
            private set; 
        }

        public string FullPathName
        {
            get;
            private set;
        }

        public DateTime LastModification
        { 
            get; 
            private set; 
        }

        public DateTime ProcessDate 
        { 
            get;
            private set;
        }

        public string SourceHash
        {
            get;
            private set;
        }

        public HashTypeEnum UsedHashType
        {
            get;
            private set;
        }
        public CopyFileFailureReason? FailureReason { get; private set; }

        public string ErrorMessage { get; private set; }
    }
}
