/*
 * Lists the reasons a repair can fail, sharing VerificationFailureReason's names in the same order
 * so their numbers match.
 */
namespace IBusinessLogic.Types {
    public enum RepairFailureReason {

        FILENOTFOUND,
        VERIFICATIONFAILED,
        PERMISSIONDENIED,
        CANCELED,
        TIMEOUT,
        DEVICENOTREADY,
        IOERROR,
        CORRUPTED,
        OTHER,
        /// <summary>
        /// NOSOURCEAVAILABLE is 9, one past OTHER.
        /// </summary>
        NOSOURCEAVAILABLE
    }
}
