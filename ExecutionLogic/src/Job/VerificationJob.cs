/*
 * Checks the files of one finished SubTransferJob. The constructor builds a queue of processes
 * from its ProcessResults and reads the verification parameters. Execute passes both to a
 * FileVerificationProcessor, which puts result arrays on a NotifyingConcurrentQueue. Each enqueue
 * triggers ResultQueue_ItemEnqueued, which turns the array into a verification result and updates
 * the shared VerificationAndRepairInformation counters. For a mismatch other than a missing file,
 * it also raises VerificationFailedEventArgs. Execute then sets the final status and shares the
 * final report with the RepairJob that uses the same information object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using EventLogging;
using EventLogging.Interfaces;
using ExecutionLogic.Logic;
using ExecutionLogic.Process;
using IBusinessLogic.Entities.Job;
using IBusinessLogic.Entities.Job.JobEventArgs;
using IBusinessLogic.Entities.Process;
using IBusinessLogic.Entities.WorkFlow;
using IBusinessLogic.Types;
using Utilities.ExtendedClasses;

namespace ExecutionLogic.Job
{
    /// <summary>
    /// Re-reads every file a finished SubTransferJob copied and compares its size and hash with the source's.
    /// Each failure is raised as a VerificationFailedEventArgs, so that a repair can be made for it.
    /// </summary>
    public class VerificationJob : IVerificationJob
    {
        private readonly object m_Lock = new object();
        private readonly Queue<IProcess> m_ProcessQueue;
        private readonly DataModels.FileVerificationParameters m_FileVerificationParameters;
        private readonly CancellationTokenSource m_TokenSource = new CancellationTokenSource();
        private NotifyingConcurrentQueue<IThreadProcessResult[]> m_ResultQueue;
        /// <summary>
        /// Set by any failed verification, a missing file included, and turns a run that was not
        /// cancelled into COMPLETED_WITH_WARNINGS.
        /// </summary>
        private bool m_AnyFailure;

        public VerificationJob(SubTransferJob transferJob, WorkFlowVerification workFlow)
        {
            Identifier = Guid.NewGuid();
            TransferJob = transferJob;
            Status = JobStatus.WAITING_TO_START;
            VerificationAndRepairInformation = new VerificationAndRepairInformation { Started = DateTime.Now };

            long totalSizeToVerify;
            m_ProcessQueue = VerificationLogic.CreateVerificationQueue(transferJob.ProcessResults, workFlow, out totalSizeToVerify);
            m_FileVerificationParameters = VerificationLogic.GetCurrentFileVerificationParameters(workFlow);

            // Files that have a copy result but were left out by CreateVerificationQueue count as
            // unchecked; for example, 10 file results and 7 queued processes add 3.
            var notQueued = transferJob.ProcessResults.OfType<CopyFileResultBase>().Count() - m_ProcessQueue.Count;
            if (notQueued > 0)
                VerificationAndRepairInformation.AddUncheckedFile(notQueued);
        }

        public event JobExecutionEventHandler ExecutionEvent;

        public Guid Identifier { get; private set; }
        public JobStatus Status { get; private set; }
        public SubTransferJob TransferJob { get; private set; }
        public VerificationAndRepairInformation VerificationAndRepairInformation { get; private set; }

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
            lock (m_Lock)
            {
                // Execute runs at most once: a second call, even one that waited for the lock,
                // finds the status past ADDED_TO_THREADPOOL and returns.
                if (Status != JobStatus.WAITING_TO_START && Status != JobStatus.ADDED_TO_THREADPOOL)
                    return;

                Status = JobStatus.BUSY;
                ExecutionEvent?.Invoke(this, new JobExecutionEventArgs());

                m_ResultQueue = new NotifyingConcurrentQueue<IThreadProcessResult[]>();
                m_ResultQueue.ItemEnqueued += ResultQueue_ItemEnqueued;
                // If Cancel came first, the processor is skipped and the job ends CANCELED with no
                // files checked.
                if (!m_TokenSource.IsCancellationRequested)
                    new FileVerificationProcessor(m_ProcessQueue, m_TokenSource, m_FileVerificationParameters, ref m_ResultQueue).Execute();
                // Results still queued when the processor returns are handled here one by one, so
                // none is lost if the enqueue handler has not taken them yet.
                while (m_ResultQueue.Count > 0)
                    ResultQueue_ItemEnqueued(this);

                Status = m_TokenSource.IsCancellationRequested ? JobStatus.CANCELED : m_AnyFailure ? JobStatus.COMPLETED_WITH_WARNINGS : JobStatus.SUCCEEDED;
                // Under the lock RepairJob takes, so that exactly one of them sends the event.
                lock (VerificationAndRepairInformation)
                {
                    VerificationAndRepairInformation.VerificationFinished = true;
                    // FinalState stays null until one side reports, so the completion event comes
                    // from whichever of verification and repair finishes last.
                    if (VerificationAndRepairInformation.RepairFinished && VerificationAndRepairInformation.FinalState == null)
                    {
                        VerificationAndRepairInformation.FinalState = Status.ToString();
                        EventLogsProvider.Instance.VerificationAndRepairCompleted(VerificationAndRepairInformation);
                    }
                }
                ExecutionEvent?.Invoke(this, new JobExecutionEventArgs());
            }
        }

        private void ResultQueue_ItemEnqueued(object sender)
        {
            IThreadProcessResult[] results;
            // The handler and the drain loop can both dequeue, so the item may already be gone; an
            // empty queue is simply ignored.
            if (!m_ResultQueue.TryDequeue(out results))
                return;

            var result = VerificationLogic.ProcessIThreadProcessResult(results);
            if (result is VerificationResultSucces)
            {
                VerificationAndRepairInformation.AddVerificationSucces();
            }
            else if (result is VerificationResultFailure failure)
            {
                m_AnyFailure = true;
                // A missing destination file is only counted: unlike other failures, it raises no
                // event, so no repair is made for it.
                if (failure.Reason == VerificationFailureReason.FILENOTFOUND)
                {
                    VerificationAndRepairInformation.AddMissingFile();
                }
                else
                {
                    VerificationAndRepairInformation.AddVerificationFailure(Tuple.Create(failure.Extension, failure.BytesProcessed));
                    ExecutionEvent?.Invoke(this, new VerificationFailedEventArgs(failure));
                }
            }
        }
    }
}
