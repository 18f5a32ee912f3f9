/*
 * Declares the callback signature for job execution events and the enum of reasons a verification
 * job can fail.
 */
namespace IBusinessLogic.Entities.Job {
    public delegate void JobExecutionEventHandler(object sender, JobExecutionEventArgs eventArgs);

    /// <summary>
    /// Its order differs from VerificationFailureReason, so FILENOTFOUND is 3 here but 0 there, and
    /// an integer cast between the two does not keep the meaning.
    /// </summary>
    public enum VerificationJobFailureReason {

        VERIFICATIONFAILED,
        PERMISSIONDENIED,
        CANCELED,
        FILENOTFOUND,
        OTHER
    }
}
