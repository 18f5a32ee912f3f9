/*
 * Empty base type for job execution event arguments; it does not derive from EventArgs.
 */
namespace IBusinessLogic.Entities.Job
{
    public class JobExecutionEventArgs
    {
    }
}
