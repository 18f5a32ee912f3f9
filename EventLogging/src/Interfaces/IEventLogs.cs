using System;

namespace EventLogging.Interfaces
{
    /// <summary>
    /// Interface class to send logs to log event provide f.i. MixPanel
    /// </summary>
    public interface IEventLogs
    {
        /// <summary>
        /// Send log event application open
        /// </summary>
        void ApplicationOpen();
        
        /// <summary>
        /// Send log event to increase the amount of transfers
        /// </summary>
        void IncreaseTransfer();

        /// <summary>
        /// Called when a copy operation completed
        /// </summary>
        /// <param name="copyInformation">copy operation details</param>
        void FileCopyCompleted(FileCopyInformation copyInformation);

        /// <summary>
        /// Called when a vefiy and repair operation has been completed
        /// </summary>
        /// <param name="info">details about the operation</param>
        void VerificationAndRepairCompleted(VerificationAndRepairInformation info);

        /// <summary>
        /// Send log event when include all copy operation has been canceled
        /// </summary>
        void CancelFileCopy();

        /// <summary>
        /// Reports an exception. Calls that repeat both the previous sender and message are
        /// suppressed by the implementation.
        /// </summary>
        void ExceptionOccured(string sender, Exception exception);
    }
}
