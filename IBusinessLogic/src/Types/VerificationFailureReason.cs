/*
 * Lists the reasons a verification can fail, with timeout, device, I/O and corruption cases that
 * VerificationJobFailureReason lacks.
 */
namespace IBusinessLogic.Types {
    public enum VerificationFailureReason {

        FILENOTFOUND,
        VERIFICATIONFAILED,
        PERMISSIONDENIED,
        CANCELED,
        TIMEOUT,
        DEVICENOTREADY,
        IOERROR,
        CORRUPTED,
        OTHER

    }
}
