using System;
using IBusinessLogic.Types;

namespace ExecutionLogging.Interfaces
{
    /// <summary>
    /// Records per-file outcomes of one job between Commence and Finish.
    /// </summary>
    public interface IExecutionLog
    {
        void Commence();

        string Finish(string destinationRootFolder);

        /// <summary>
        /// Optional Retry defaults come from this interface when calls go through it, whatever an
        /// implementation declares.
        /// </summary>
        void LogFileExecutionSuccess(string sourceFileName, 
                                     bool hidden,
                                     DateTime lastWriteTime, 
                                     string destinationFileName, 
                                     long bytesProcessed, 
                                     string fileHash, 
                                     string copyHash,
                                     HashTypeEnum hashType, 
                                     bool Retry = false);

        /// <summary>
        /// Takes no dates or hashes, only the destination name and the source size.
        /// </summary>
        void LogSkippedExisting(string sourceFileName,
                            bool hidden,
                            string destinationFileName,
                            long sourceFileSize);

        /// <summary>
        /// Takes only a path and a reason: no size, dates or hashes.
        /// </summary>
        void LogSkipped(string sourcePath,
                        bool hidden,
                        CopyFileFailureReason reason,
                        string errorMessage);


        /// <summary>
        /// Same parameters as LogFileExecutionWarning. Only the method chosen tells a failure from
        /// a warning.
        /// </summary>
        void LogFileExecutionFailure(string sourceFileName, 
                                     bool hidden,
                                     DateTime lastWriteTime, 
                                     string destinationFileName, 
                                     long bytesProcessed,
                                     string fileHash, 
                                     string copyHash,
                                     HashTypeEnum hashType, 
                                     CopyFileFailureReason executionFailure,
                                     string errorMessage, 
                                     bool Retry = false);

        void LogFileExecutionWarning(string sourceFileName, 
                                     bool hidden,
                                     DateTime lastWriteTime, 
                                     string destinationFileName, 
                                     long bytesProcessed,
                                     string fileHash, 
                                     string copyHash,
                                     HashTypeEnum hashType, 
                                     CopyFileFailureReason executionFailure,
                                     string errorMessage, 
                                     bool Retry = false);

        /// <summary>
        /// Takes no file details, so it refers to the job as a whole.
        /// </summary>
        void LogFailure();


    }
}
