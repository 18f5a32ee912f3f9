/*
 * Stands in for a real transfer. Execute waits half a second on a cancellation handle, then picks
 * a final status from the configured StubJobBehaviour, raising ExecutionEvent once on entering
 * BUSY and once more on the final status.
 */
using System;
using System.Threading;
using IBusinessLogic.Entities.Drive;
using IBusinessLogic.Entities.Job;
using IBusinessLogic.Types;

namespace ExecutionLogic.Job
{
    /// <summary>
    /// How a StubTransferJob ends.
    /// </summary>
    public enum StubJobBehaviour
    {
        HappyFlow,
        CopyVerificationFailed,
        CopyOtherFailed
    }

    /// <summary>
    /// A transfer that only simulates a copy for a short while, touching no file, and ends as its behaviour says:
    /// SUCCEEDED, COMPLETED_WITH_WARNINGS (a verification failed) or FAILED.
    /// </summary>
    public class StubTransferJob : ITransferJob
    {
        private static readonly TimeSpan SIMULATED_COPY_TIME = TimeSpan.FromMilliseconds(500);
        private readonly StubJobBehaviour m_Behaviour;
        private readonly CancellationTokenSource m_TokenSource = new CancellationTokenSource();

        public StubTransferJob(StubJobBehaviour behaviour, SourceDrive source, DestinationDrive destination)
        {
            m_Behaviour = behaviour;
            SourceDrive = source;
            DestinationDrive = destination;
            // Uses ConcurrentTransferJob.GetUniqueIdentifier, the same function the engine uses to
            // find source and destination pairs that already have a transfer, so a stub counts as
            // started for its pair.
            Identifier = ConcurrentTransferJob.GetUniqueIdentifier(source, destination);
            Status = JobStatus.WAITING_TO_START;
        }

        public event JobExecutionEventHandler ExecutionEvent;

        public Guid Identifier { get; private set; }
        public JobStatus Status { get; private set; }
        public SourceDrive SourceDrive { get; private set; }
        public DestinationDrive DestinationDrive { get; private set; }

        public void AddToThreadPool()
        {
            Status = JobStatus.ADDED_TO_THREADPOOL;
        }

        public void Cancel()
        {
            m_TokenSource.Cancel();
        }

        public void Execute(object stateInfo)
        {
            Status = JobStatus.BUSY;
            ExecutionEvent?.Invoke(this, new JobExecutionEventArgs());

            // WaitOne returns true if the token is cancelled within SIMULATED_COPY_TIME and false
            // on timeout. A Cancel made before Execute leaves the token set, so the wait returns
            // at once and the job ends CANCELED.
            if (m_TokenSource.Token.WaitHandle.WaitOne(SIMULATED_COPY_TIME))
                Status = JobStatus.CANCELED;
            else if (m_Behaviour == StubJobBehaviour.CopyVerificationFailed)
                Status = JobStatus.COMPLETED_WITH_WARNINGS;
            else if (m_Behaviour == StubJobBehaviour.CopyOtherFailed)
                Status = JobStatus.FAILED;
            else
                Status = JobStatus.SUCCEEDED;

            ExecutionEvent?.Invoke(this, new JobExecutionEventArgs());
        }
    }
}
