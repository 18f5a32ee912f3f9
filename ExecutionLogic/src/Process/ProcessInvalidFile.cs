/*
 * An IProcess implementation whose only state is a file path.
 */
using IBusinessLogic.Entities.Process;

namespace ExecutionLogic.Process
{
    public class ProcessInvalidFile : IProcess
    {
        public string Path;

        public ProcessInvalidFile(string path)
        {
            // The path is stored as given, with no null or existence check.
            Path = path;
        }
    }
}
