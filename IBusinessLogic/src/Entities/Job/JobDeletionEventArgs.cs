/*
 * Job execution event arguments for a deletion, adding no data beyond the base type.
 */
namespace IBusinessLogic.Entities.Job
{
    public class JobDeletionEventArgs : JobExecutionEventArgs
    {
    }
}
