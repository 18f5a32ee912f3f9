/*
 * Lists the reasons a single file copy can fail; members take implicit values from zero in
 * declaration order.
 */
namespace IBusinessLogic.Types {
    public enum CopyFileFailureReason {

        FILENOTFOUND,
        VERIFICATIONFAILED,
        PERMISSIONDENIED,
        CANCELED,
        TIMEOUT,
        DEVICENOTREADY,
        IOERROR,
        CORRUPTED,
        ILLEGALCHARACTERS,
        OTHER,
        /// <summary>
        /// The implicit numbering continues past OTHER, so InUse is 10 and TooMuchParallelExecution
        /// is 13.
        /// </summary>
        InUse,
        InsufficientIOError,
        DiskFull,
        TooMuchParallelExecution
    }
}
