namespace IBusinessLogic.Entities.Process
{
    /// <summary>
    /// What one processor thread reports for one item.
    /// </summary>
    public interface IThreadProcessResult
    {
    }
}
