using System.Collections.Generic;
using IBusinessLogic.Entities.Process;

namespace ExecutionLogic.DataModels
{
    /// <summary>
    /// The folders and files of a copy in the order they are processed, and their total size.
    /// </summary>
    public class ProcessQueueWithSize
    {
        public Queue<IProcess> ProcessQueue { get; private set; } = new Queue<IProcess>();
        public long TotalSizeToProcess { get; set; }
    }
}
