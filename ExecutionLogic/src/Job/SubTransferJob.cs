/*
 * Represents one destination of a ConcurrentTransferJob that copies a source to several
 * destinations in a single pass. Every sub job is queued on the thread pool, but Execute lets only
 * one caller run the parent's copy, and the parent then calls Start on the sub jobs and later
 * Finish. Finish turns the ProcessResults gathered for this destination into log entries,
 * FileCopyInformation counters and a final status. It then raises ExecutionEvent so the engine can
 * queue a verification.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using EventLogging;
using EventLogging.Interfaces;
using ExecutionLogging;
using ExecutionLogic.Process;
using IBusinessLogic.Entities.Drive;
using IBusinessLogic.Entities.Job;
using IBusinessLogic.Entities.Process;
using IBusinessLogic.Types;

namespace ExecutionLogic.Job
{
    /// <summary>
    /// The part of a ConcurrentTransferJob that writes one destination. The parent reads the source once and
    /// copies for all its sub jobs together; each sub job collects its destination's results and reports them.
    /// </summary>
    public class SubTransferJob : ISubTransferJob
    {
        private readonly object m_FinishLock = new object();
        /// <summary>
        /// Only the instance at index 0 of the parent's SubTransferJobs uses this flag, as the
        /// shared claim for running the parent; it stays 0 until some sub job takes it.
        /// </summary>
        private int m_ParentExecutionClaimed;
        /// <summary>
        /// Set by Cancel and read in Finish, where it overrides every other outcome.
        /// </summary>
        private bool m_Cancelled;
        private bool m_Finished;

        public SubTransferJob(ConcurrentTransferJob parent, int index, Guid identifier, DestinationDrive destination, string finalDestinationRoot, FileCopyInformation fileCopyInformation, ExecutionLog executionLog)
        {
            Parent = parent;
            Index = index;
            Identifier = identifier;
            DestinationDrive = destination;
            FinalDestinationRoot = finalDestinationRoot;
            FileCopyInformation = fileCopyInformation;
            ExecutionLog = executionLog;
            ProcessResults = new List<IProcessResult>();
            Status = JobStatus.WAITING_TO_START;
        }

        public event JobExecutionEventHandler ExecutionEvent;

        public ConcurrentTransferJob Parent { get; private set; }
        public int Index { get; private set; }
        public Guid Identifier { get; private set; }
        public JobStatus Status { get; private set; }
        public SourceDrive SourceDrive => Parent.SourceDrive;
        public DestinationDrive DestinationDrive { get; private set; }
        public string FinalDestinationRoot { get; private set; }
        public FileCopyInformation FileCopyInformation { get; private set; }
        public ExecutionLog ExecutionLog { get; private set; }
        public List<IProcessResult> ProcessResults { get; private set; }

        public void AddToThreadPool()
        {
            Status = JobStatus.ADDED_TO_THREADPOOL;
            // Marks the parent too, so a parent with several sub jobs is told once per sub job.
            Parent.AddToThreadPool();
        }

        /// <summary>
        /// Only the first sub job to execute runs the parent's copy, for all of them; the others return at once.
        /// </summary>
        public void Execute(object stateInfo)
        {
            // Interlocked.Exchange stores 1 and returns the old value atomically, so among sub
            // jobs executing at the same time exactly one sees 0.
            if (Interlocked.Exchange(ref Parent.SubTransferJobs[0].m_ParentExecutionClaimed, 1) == 0)
            {
                Parent.Execute(stateInfo);
            }
        }

        public void Cancel()
        {
            m_Cancelled = true;
            // Index tells the parent which of its sub jobs is cancelling.
            Parent.Cancel(Index);
        }

        /// <summary>
        /// Called by the parent when its copy begins.
        /// </summary>
        public void Start()
        {
            Status = JobStatus.BUSY;
            ExecutionLog.Commence();
            FileCopyInformation.Started = DateTime.Now;
            ExecutionEvent?.Invoke(this, new JobExecutionEventArgs());
        }

        /// <summary>
        /// Called by the parent when this destination is done (once; later calls do nothing): logs every result,
        /// reports the copy and then sets the final status.
        /// </summary>
        public void Finish()
        {
            lock (m_FinishLock)
            {
                // The flag is checked and set under the lock, so when two threads call Finish
                // together only one continues to the reporting below.
                if (m_Finished)
                    return;
                m_Finished = true;
            }

            // Works on a snapshot array, so results added to the list later do not change this
            // report.
            var results = ProcessResults.ToArray();
            var fileResults = results.OfType<CopyFileResultBase>().ToArray();
            var failedFiles = fileResults.OfType<CopyFileResultFailure>().Count();
            // Example: 4 file results with 4 failures give FAILED. 4 with 1 failure, or no files
            // but a failed folder, give COMPLETED_WITH_WARNINGS. No results at all give SUCCEEDED.
            // Cancellation wins over all of these.
            var status = JobStatus.SUCCEEDED;
            if (m_Cancelled)
                status = JobStatus.CANCELED;
            else if (fileResults.Length > 0 && failedFiles == fileResults.Length)
                status = JobStatus.FAILED;
            else if (failedFiles > 0 || results.OfType<CopyDirectoryResultFailure>().Any())
                status = JobStatus.COMPLETED_WITH_WARNINGS;

            foreach (var result in results)
            {
                if (result is CopyFileResultSkipped skipped)
                {
                    ExecutionLog.LogSkippedExisting(skipped.Source, skipped.Hidden, skipped.Destination, skipped.BytesProcessed);
                    FileCopyInformation.ProcessingSkipped(skipped.BytesProcessed);
                }
                else if (result is CopyFileResultSucces copied)
                {
                    ExecutionLog.LogFileExecutionSuccess(copied.Source, copied.Hidden, copied.LastWriteTime, copied.Destination, copied.BytesProcessed, copied.HashRead, copied.HashWrite, copied.HashType);
                    FileCopyInformation.ProcessingSuccess(copied.Extension, copied.BytesProcessed);
                }
                else if (result is CopyFileResultFailure failure)
                {
                    // A failure is logged as an error only when every file failed; otherwise,
                    // including in a cancelled job, it is logged as a warning.
                    if (status == JobStatus.FAILED)
                        ExecutionLog.LogFileExecutionFailure(failure.Source, failure.Hidden, failure.LastWriteTime, failure.Destination, failure.BytesProcessed, failure.HashRead, failure.HashWrite, failure.HashType, failure.Reason, failure.Message);
                    else
                        ExecutionLog.LogFileExecutionWarning(failure.Source, failure.Hidden, failure.LastWriteTime, failure.Destination, failure.BytesProcessed, failure.HashRead, failure.HashWrite, failure.HashType, failure.Reason, failure.Message);
                    FileCopyInformation.ProcessingFailure(failure.ErrorNumber, failure.FailedOnSource, true, failure.Message);
                }
                else if (result is CopyDirectoryResultFailure folderFailure)
                {
                    // Folder failures are logged with a file failure reason: ILLEGALCHARACTERS
                    // carries over, and every other reason becomes OTHER.
                    var reason = folderFailure.Reason == CopyDirectoryFailureReason.ILLEGALCHARACTERS ? CopyFileFailureReason.ILLEGALCHARACTERS : CopyFileFailureReason.OTHER;
                    ExecutionLog.LogSkipped(folderFailure.Source, false, reason, folderFailure.Message);
                    FileCopyInformation.ProcessingFailure(folderFailure.ErrorNumber, folderFailure.Source == folderFailure.Destination, false, folderFailure.Message);
                }
            }

            // The log and the event record are completed before Status changes, so anyone who sees
            // a final status finds the report already sent.
            ExecutionLog.Finish(FinalDestinationRoot);
            FileCopyInformation.FinalState = status.ToString();
            FileCopyInformation.SecondsRemaining = Parent.ExpectedTimeRemaining.TotalSeconds;
            FileCopyInformation.VerificationProgress = Parent.ValidationProgress;
            EventLogsProvider.Instance.FileCopyCompleted(FileCopyInformation);
            Status = status;
            // The engine's handler acts on this event only once Status is final, which is why
            // Status is assigned just before.
            ExecutionEvent?.Invoke(this, new JobExecutionEventArgs());
        }
    }
}
