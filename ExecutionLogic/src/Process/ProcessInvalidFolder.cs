/*
 * An IProcess implementation whose only state is a folder path.
 */
using IBusinessLogic.Entities.Process;

namespace ExecutionLogic.Process
{
    public class ProcessInvalidFolder : IProcess
    {
        public string Path;

        public ProcessInvalidFolder(string path)
        {
            // The path is stored as given, with no null or existence check.
            Path = path;
        }
    }
}
