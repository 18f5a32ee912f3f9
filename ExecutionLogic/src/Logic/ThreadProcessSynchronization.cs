/*
 * Holds the process the reader currently hands to all consumer threads, with one result slot more
 * than there are consumers, and counts how many consumers have finished it; ResetProcessedCount
 * drops fatally failed consumers for good.
 */
using IBusinessLogic.Entities.Process;

namespace ExecutionLogic.Logic
{
	public class ThreadProcessSynchronization
	{
		public int ConsumerCount;
		public bool FinishedProcessing;
		public int ProcessIndex;

		public IProcess Process;
		public int ProcessedByConsumerCount;
		public IThreadProcessResult[] ThreadProcessResults;
		public int FatalExceptionOnConsumerCount;

		public bool ProcessedByAllConsumers => ProcessedByConsumerCount >= ConsumerCount;

		public ThreadProcessSynchronization(int numberOfConsumers)
		{
			ThreadProcessResults = new IThreadProcessResult[numberOfConsumers + 1];
			ConsumerCount = numberOfConsumers;
			// Starting as finished lets the first hand-over proceed at once.
			ProcessedByConsumerCount = ConsumerCount;
		}

		public void ResetProcessedCount()
		{
			ConsumerCount -= FatalExceptionOnConsumerCount;
			FatalExceptionOnConsumerCount = 0;
			ProcessedByConsumerCount = 0;
		}
	}
}
