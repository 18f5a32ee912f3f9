/*
 * Holds the state shared by one producer and its consumers, passing one block at a time through
 * OverlapBuffer; every access locks the instance itself. Consumers are counted as critical or
 * non-critical. A block counts as done once each consumer has processed it or reported an
 * exception. Fatal failures remove a consumer from the counts at the next reset, while ordinary
 * exceptions keep counting as done until ResetState.
 */
namespace ExecutionLogic.Logic
{
    public class ThreadBlockSynchronization
    {
        public int NonCriticalConsumerCount;
        public int CriticalConsumerCount;
        public bool ProducerFailed;
        public bool LastBlock;

        public long BlockIndex;

        public int BytesInOverlapBuffer;
        public int ProcessedByConsumerCount;

        public int ExceptionOnCriticalConsumerCount;
        public int ExceptionOnNonCriticalConsumerCount;

        public int FatalExceptionOnCriticalConsumerCount;
        public int FatalExceptionOnNonCriticalConsumerCount;
        public bool FatalExceptionOnProducer;

        public byte[] OverlapBuffer;

        public bool ProcessedByAllConsumers => ProcessedByConsumerCount + ExceptionOnCriticalConsumerCount + ExceptionOnNonCriticalConsumerCount + FatalExceptionOnCriticalConsumerCount + FatalExceptionOnNonCriticalConsumerCount >= TotalConsumerCount;
        public int TotalConsumerCount => NonCriticalConsumerCount + CriticalConsumerCount;
        public bool ConsumersActive => TotalConsumerCount > 0;
        public bool CriticalConsumersActive => CriticalConsumerCount > 0;
        /// <summary>
        /// With no critical consumers this is true, because 0 &gt;= 0.
        /// </summary>
        public bool ExceptionOnAllCriticalConsumers => ExceptionOnCriticalConsumerCount >= CriticalConsumerCount;

        public ThreadBlockSynchronization(int numberOfNonCriticalConsumers, int numberOfCriticalConsumers, int bufferSize)
        {
            NonCriticalConsumerCount = numberOfNonCriticalConsumers;
            CriticalConsumerCount = numberOfCriticalConsumers;

            OverlapBuffer = new byte[bufferSize];
            ResetState();
        }

        public void ResetState()
        {
            BlockIndex = 0;

            ExceptionOnCriticalConsumerCount = 0;
            ExceptionOnNonCriticalConsumerCount = 0;

            ProducerFailed = false;

            ResetFatalExceptions();
            // Starting at the full count lets the producer pass its first wait before any consumer
            // has run.
            ProcessedByConsumerCount = TotalConsumerCount;
        }

        public void ResetFatalExceptions()
        {
            // Example: 3 critical consumers with 1 fatal failure leave 2 counted from here on.
            NonCriticalConsumerCount -= FatalExceptionOnNonCriticalConsumerCount;
            FatalExceptionOnNonCriticalConsumerCount = 0;

            CriticalConsumerCount -= FatalExceptionOnCriticalConsumerCount;
            FatalExceptionOnCriticalConsumerCount = 0;
        }
    }
}
