/*
 * Lists the statuses a job can report, from indexing through its finished outcomes.
 */
namespace IBusinessLogic.Types {
    public enum JobStatus {

        /// <summary>
        /// INDEXING is zero, so an unset JobStatus reads as INDEXING.
        /// </summary>
        INDEXING,
        WAITING_TO_START,
        ADDED_TO_THREADPOOL,
        BUSY,
        PAUSED,
        CANCELING,
        CANCELED,
        FAILED,
        SUCCEEDED,
        COMPLETED_WITH_WARNINGS
    }
}
