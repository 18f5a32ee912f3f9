namespace IBusinessLogic.Entities.Process
{
    /// <summary>
    /// The outcome of one IProcess; either an IProcessSucces or an IProcessFailure.
    /// </summary>
    public interface IProcessResult
    {
    }

    public interface IProcessSucces : IProcessResult
    {
    }

    public interface IProcessFailure : IProcessResult
    {
    }
}
