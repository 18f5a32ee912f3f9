namespace IBusinessLogic.Entities.Process
{
    /// <summary>
    /// A worker that runs on its own thread next to the reader (a writer or a hasher).
    /// </summary>
    public interface IThreadProcessor
    {
        void Execute();
    }
}
