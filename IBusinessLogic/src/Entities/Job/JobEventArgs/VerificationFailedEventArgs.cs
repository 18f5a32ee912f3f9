/*
 * Job execution event arguments that carry the process result of a failed verification.
 */
using IBusinessLogic.Entities.Process;

namespace IBusinessLogic.Entities.Job.JobEventArgs
{
    public class VerificationFailedEventArgs : JobExecutionEventArgs
    {
        public IProcessResult VerificationResult { get; private set; }

        /// <summary>
        /// The result is stored as given and is not checked for null.
        /// </summary>
        public VerificationFailedEventArgs(IProcessResult verificationResult)
        {
            VerificationResult = verificationResult;
        }
    }
}
