namespace IBusinessLogic.Entities.Process
{
    /// <summary>
    /// One item of work in a processing queue: a file, a folder, a file to verify or to repair.
    /// </summary>
    public interface IProcess
    {
    }
}
