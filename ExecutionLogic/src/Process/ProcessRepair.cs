/*
 * Wraps a single file as a process, using it as its own root.
 */
namespace ExecutionLogic.Process
{
    public class ProcessRepair : ProcessFile
    {
        public ProcessRepair(string file) : base(file, file)
        {
        }
    }
}
