/*
 * Copies one source drive to several destinations at once and reports the job's progress. The
 * constructor builds one sub-job per destination, each with an MD5-derived identifier, an
 * execution log and a destination root folder. It then starts an asynchronous indexing pass that
 * fills the process queue and the total byte count. Execute waits for indexing to end and, under a
 * lock, starts the sub-jobs and timing, then hands the queue to a concurrent copy processor that
 * runs to completion. Results from a notifying queue are routed to sub-jobs by index, while the
 * copy runs and in a final drain, and state changes are published through PropertyChanged.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using IBusinessLogic.Entities.Drive;
using IBusinessLogic.Entities.Process;
using IBusinessLogic.Entities.Speed;
using IBusinessLogic.Entities.WorkFlow;
using IBusinessLogic.Types;
using log4net;
using Utilities.ExtendedClasses;
using EventLogging.Interfaces;
using ExecutionLogging;
using ExecutionLogging.Interfaces;
using ExecutionLogic.DataModels;
using ExecutionLogic.Logic;
using ExecutionLogic.Process;
using Timer = System.Timers.Timer;
using Utilities.Formatting;

namespace ExecutionLogic.Job
{
    // A transfer job is initialized with the information required to start a job:
    // A source path
    // A set of destination paths
    // A work flow of steps to be taken
    // Each job is added to the Job Pool, where they are queued to start
    public class ConcurrentTransferJob
    {
        private static readonly ILog m_Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Measures only transfer time: it starts in Execute and stops once the processor returns,
        /// and its Elapsed value feeds both the speed calculation and ElapsedTime.
        /// </summary>
        private Stopwatch m_StopWatch;
        /// <summary>
        /// A System.Timers.Timer with a 500 ms interval, so its Elapsed handler runs on a thread
        /// pool thread while the transfer is in progress.
        /// </summary>
        private Timer m_UpdateElapsedTimer;
        private ISpeed m_Speed;
        /// <summary>
        /// Created synchronously at the start of indexing, before the first await, so Cancel can
        /// use it as soon as the constructor returns.
        /// </summary>
        private CancellationTokenSource m_IndexingTokenSource;
        private CancellationTokenSource m_TransferTokenSource;
        /// <summary>
        /// True while indexing runs; Execute polls it before starting the transfer.
        /// </summary>
        private bool m_Indexing;
        private FileCopyParameters m_FileCopyParameters;
        private ConcurrentFileCopyProcessor m_ConcurrentFileCopyProcessor;
        /// <summary>
        /// Starts as an empty queue and is replaced by the indexing result only when indexing
        /// returns a non-null value without being cancelled.
        /// </summary>
        private Queue<IProcess> m_ProcessQueue;
        private NotifyingConcurrentQueue<IThreadProcessResult[]> m_ResultQueue;
        private bool m_PropertiesUpdated;
        private JobStatus m_Status;
        private string m_CurrentFile;
        private int m_CopyProgress;
        private int m_ValidationProgress;
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Holds one entry per destination, in destination order, so each sub-job's Index equals
        /// its position in this list and in Identifiers.
        /// </summary>
        public List<SubTransferJob> SubTransferJobs { get; private set; }
        public DateTime CreationTime { get; private set; }
        public long TotalBytesToProcess { get; private set; }
        public Guid[] Identifiers { get; private set; }
        public SourceDrive SourceDrive { get; private set; }
        /// <summary>
        /// Returns 0 until indexing has created m_Speed.
        /// </summary>
        public long CurrentSpeed => m_Speed?.Currentspeed ?? 0;
        public TimeSpan ElapsedTime { get; private set; }
        public TimeSpan ExpectedTimeRemaining => m_Speed?.ExpectedTimeRemaining ?? TimeSpan.Zero;

        public long CurrentBytesProcessed { get; private set; }

        /// <summary>
        /// Unlike the other properties, this setter notifies on every assignment, even when the
        /// value is unchanged, so setting it to true acts as a repeated refresh signal.
        /// </summary>
        public bool PropertiesUpdated
        {
            get { return m_PropertiesUpdated; }
            private set
            {
                m_PropertiesUpdated = value;
                NotifyPropertyChanged(nameof(PropertiesUpdated));
            }
        }
        public JobStatus Status
        {
            get { return m_Status; }
            private set
            {
                if (m_Status != value)
                {
                    m_Status = value;
                    NotifyPropertyChanged(nameof(Status));
                }
            }
        }

        public string CurrentFile
        {
            get { return m_CurrentFile; }
            private set
            {
                if (m_CurrentFile != value)
                {
                    m_CurrentFile = value;
                    NotifyPropertyChanged(nameof(CurrentFile));
                }
            }
        }

        public int CopyProgress
        {
            get { return m_CopyProgress; }
            private set
            {
                if (m_CopyProgress != value)
                {
                    m_CopyProgress = value;
                    NotifyPropertyChanged(nameof(CopyProgress));
                }
            }
        }

        public int ValidationProgress
        {
            get { return m_ValidationProgress; }
            private set
            {
                if (m_ValidationProgress != value)
                {
                    m_ValidationProgress = value;
                    NotifyPropertyChanged(nameof(ValidationProgress));
                }
            }
        }

        private readonly object m_Lock = new object();

        public ConcurrentTransferJob(string diskLabel, SourceDrive source, DestinationDrive[] destinations, IReadOnlyList<IWorkFlow> workFlows)
        {
            CreationTime = DateTime.UtcNow;
            Identifiers = new Guid[destinations.Length];
            SubTransferJobs = new List<SubTransferJob>();
            Status = JobStatus.INDEXING;

            SourceDrive = source;

            m_UpdateElapsedTimer = new Timer(500);
            m_UpdateElapsedTimer.Elapsed += M_UpdateElapsedTimer_Elapsed;

            // This is false only for an MTP source whose display label equals its standard label;
            // any other source allows non-standard names.
            var allowNonStandardNames = SourceDrive.Drive.DriveCollectionType != DriveCollectionType.MTP || SourceDrive.Drive.DisplayLabel != SourceDrive.Drive.StandardLabel;
            var index = 0;

            foreach (var dest in destinations)
            {
                var fileCopyInformation = new FileCopyInformation(source.Path, dest.Path);

                // workFlows must contain a WorkFlowCopy, otherwise First throws
                // InvalidOperationException; its HashType is recorded in each log.
                var executionLog = new ExecutionLog(source.Path, dest.Path, source.Drive.StandardLabel,
                    dest.Drive.StandardLabel,
                    ((WorkFlowCopy)workFlows.First(wf => wf is WorkFlowCopy)).HashType);

                // The identifier is deterministic, so the same source and destination pair always
                // yields the same Guid.
                var guid = GetUniqueIdentifier(source, dest);
                Identifiers[index] = guid;

                var destinationRootFolder = (Process.CopyLogic.GetDestinationRootFolder(SourceDrive, dest, (WorkFlowCopy)workFlows.First(wf => wf is WorkFlowCopy), allowNonStandardNames, false));

                SubTransferJobs.Add(new SubTransferJob(this, index, guid, dest, destinationRootFolder, fileCopyInformation, executionLog));

                index++;
            }
            CopyProgress = 0;
            ValidationProgress = 0;
            ElapsedTime = default(TimeSpan);
            // If indexing is cancelled or returns null, this empty queue is what Execute later
            // runs.
            m_ProcessQueue = new Queue<IProcess>();

			m_StopWatch = new Stopwatch();
            // Because the method is async void, this call returns at its first await and the
            // constructor finishes while indexing continues in the background.
            FillQueueAndCalculateSizeToCopy(workFlows);
            m_FileCopyParameters = CopyLogic.GetCurrentFileCopyParameters((WorkFlowCopy)workFlows.First(wf => wf is WorkFlowCopy));
        }

        /// <summary>
        /// This may be called while indexing is still running; indexing keeps this status instead
        /// of overwriting it.
        /// </summary>
        public void AddToThreadPool()
        {
            Status = JobStatus.ADDED_TO_THREADPOOL;
        }

        /// <summary>
        /// Cancels indexing regardless of whether it has finished; the processor is cancelled only
        /// after Execute has created it.
        /// </summary>
        public void Cancel(int index)
        {
            m_IndexingTokenSource.Cancel();
            m_ConcurrentFileCopyProcessor?.Cancel(index);
        }

        /// <summary>
        /// The unused object parameter gives this method the WaitCallback signature.
        /// </summary>
        public void Execute(object stateInfo)
		{
            lock (m_Lock)
            {
                // Polls every 10 ms while holding the lock, so a second concurrent Execute call
                // waits here until the first one has finished.
                while (m_Indexing)
                    Thread.Sleep(10);

                // Only an indexed job (WAITING_TO_START) or a queued job (ADDED_TO_THREADPOOL) runs.
                // A job cancelled during indexing is skipped.
                if (Status == JobStatus.WAITING_TO_START || Status == JobStatus.ADDED_TO_THREADPOOL)
                {
                    m_Logger.Debug(
                        $"Executing MultiTransfer({SubTransferJobs.Count}) from source '{SourceDrive.Path}' with {m_ProcessQueue.Count} processes");

                    // Sub-jobs start before the stopwatch, and a fresh transfer token is created
                    // for each run.
                    SubTransferJobs.ForEach(stj => { stj.Start(); });
                    m_TransferTokenSource = new CancellationTokenSource();

                    StartStopDurationMeasurement(true);
                    ExecuteProcessQueue();
                }
            }
        }

        private void ExecuteProcessQueue()
        {
            // Progress<T> captures the current SynchronizationContext, or uses the thread pool if
            // there is none, so these callbacks are not invoked synchronously by the processor.
            var fileProgress = new Progress<string>(fileName =>
            {
                UpdateCurrentFileAndValidationProgress(fileName);
            });

            var byteProgress = new Progress<long>(bytesProcessed =>
            {
                HandleByteProgressUpdates(bytesProcessed);
            });

            // Create the output queue here
            m_ResultQueue = new NotifyingConcurrentQueue<IThreadProcessResult[]>();
            // The handler is attached before the processor receives the queue, so results enqueued
            // while the copy runs are routed as they arrive.
            m_ResultQueue.ItemEnqueued += ResultQueue_ItemEnqueued;

            m_ConcurrentFileCopyProcessor = new ConcurrentFileCopyProcessor(m_ProcessQueue,
                SubTransferJobs.Select(stj => stj.FinalDestinationRoot).ToArray(),
                byteProgress, fileProgress, m_TransferTokenSource, m_FileCopyParameters,
                SourceDrive.Drive.WriteProtected, TotalBytesToProcess, ref m_ResultQueue);

            m_ConcurrentFileCopyProcessor.FatalExceptionOnProcessor += FatalExceptionOnConcurrentFileCopyProcessor;

            // This should block untill it is done
            m_ConcurrentFileCopyProcessor.Execute();

            // Both values are forced to 100 after the processor returns, whatever the last
            // reported byte count was.
            CopyProgress = 100;
            ValidationProgress = 100;

            StartStopDurationMeasurement(false);

            IThreadProcessResult[] results;
            // Drains any results that the ItemEnqueued handler has not already dequeued.
            while (m_ResultQueue.TryDequeue(out results))
            {
                // Pass along results per destionationOutput
                var result = CopyLogic.ProcessIThreadProcessResult(results, m_FileCopyParameters);
                SubTransferJobs.ForEach(stj =>
                {
                    // A null entry means this batch holds nothing for that destination.
                    if (result[stj.Index] != null)
                        stj.ProcessResults.Add(result[stj.Index]);
                });
            }

            SubTransferJobs.ForEach(stj => { stj.Finish(); });

            m_Logger.Debug(
                $"Finished executing MultiTransfer({SubTransferJobs.Count}) from source '{SourceDrive.Path}' in {m_StopWatch.Elapsed.ToFormattedString()}, Status is {Status} (total size was {ByteFormatting.FormatAsExplorerFileSize(TotalBytesToProcess)})");

            // Sends a final refresh after the sub-jobs have finished.
            PropertiesUpdated = true;
        }

        private void FatalExceptionOnConcurrentFileCopyProcessor(object sender, int index, IProcessFailure failure)
        {
            // Converts the processor's index to a sub-job position by subtracting 2 (read hashing)
            // or 1, then dividing by 2 (write hashing) or 1 with integer division. For example,
            // with both hashing modes, index 5 gives (5-2)/2 = 1; with neither, index 3 gives 2.
            var sjIndex = (index - (m_FileCopyParameters.UseReadHashing ? 2 : 1)) / (m_FileCopyParameters.UseWriteHashing ? 2 : 1);

            SubTransferJobs[sjIndex].ProcessResults.Add(failure);
            SubTransferJobs[sjIndex].Finish();
        }

        private void ResultQueue_ItemEnqueued(object sender)
        {
            // Dequeue result from output queue
            IThreadProcessResult[] results;
            // Handles one dequeue per notification and routes the results the same way as the
            // final drain.
            if (m_ResultQueue.TryDequeue(out results))
            {
                // Process output logic
                var result = CopyLogic.ProcessIThreadProcessResult(results, m_FileCopyParameters);
                SubTransferJobs.ForEach(stj =>
                {
                    if (result[stj.Index] != null)
                        stj.ProcessResults.Add(result[stj.Index]);
                });
            }
        }

        /// <summary>
        /// This is async void, so an exception thrown here cannot be observed by the constructor.
        /// </summary>
        private async void FillQueueAndCalculateSizeToCopy(IReadOnlyList<IWorkFlow> workFlows)
        {
            m_Indexing = true;
            m_IndexingTokenSource = new CancellationTokenSource();

            // Builds the queue on a thread pool thread and passes the indexing token so that
            // Cancel can stop it.
            var queueAndSize = await Task.Run(() => CopyLogic.BuildFileAndFolderQueue(SourceDrive, (WorkFlowCopy)workFlows.First(wf => wf is WorkFlowCopy), m_IndexingTokenSource.Token));

            // When cancellation is requested, the built queue is discarded. A SUCCEEDED status is
            // kept; any other status becomes CANCELED, which Execute then skips.
            if (m_IndexingTokenSource.IsCancellationRequested)
            {
                if (Status != JobStatus.SUCCEEDED)
                    Status = JobStatus.CANCELED;
            }
            else
            {
                if (queueAndSize != null)
                {
                    m_ProcessQueue = queueAndSize.ProcessQueue;
                    TotalBytesToProcess = queueAndSize.TotalSizeToProcess;
                }

                // Speed is created only on the non-cancelled path, even when the total size is
                // zero.
                m_Speed = new Process.Speed(TotalBytesToProcess);

                // ADDED_TO_THREADPOOL is kept if AddToThreadPool ran during indexing, because
                // Execute accepts either state.
                if (Status != JobStatus.ADDED_TO_THREADPOOL)
                    Status = JobStatus.WAITING_TO_START;
            }

            // This is cleared on both paths, which releases any Execute call that is waiting.
            m_Indexing = false;
        }

        private void HandleByteProgressUpdates(long totalBytesProcessed)
        {
            // The reported value is stored directly, so it is treated as a running total rather
            // than an increment.
            CurrentBytesProcessed = totalBytesProcessed;
            CalculateOverallCopyProgress();

            m_Speed.UpdateSpeed(m_StopWatch.Elapsed, CurrentBytesProcessed);
        }

        private void UpdateCurrentFileAndValidationProgress(string fileName)
        {
            // The first reported file moves a queued job to BUSY; other states are left as they
            // are.
            if (Status == JobStatus.ADDED_TO_THREADPOOL)
                Status = JobStatus.BUSY;

            CurrentFile = fileName;

            CalculateOverallVerificationProgress();
        }

        /// <summary>
        /// Rounds the processed fraction to a whole percent. For example, 1,234 of 10,000 bytes
        /// gives 12.34, which becomes 12. Math.Round rounds midpoints to even, so 12.5 also gives
        /// 12. Nothing changes when the total is zero.
        /// </summary>
        private void CalculateOverallCopyProgress()
        {
            if (TotalBytesToProcess > 0)
            {
                var copyProgress = Convert.ToInt32(Math.Round((double)CurrentBytesProcessed /
                                                              TotalBytesToProcess *
                                                              100, 0));

                if (copyProgress != CopyProgress)
                {
                    CopyProgress = copyProgress;
                }
            }
        }

        /// <summary>
        /// Uses the same byte ratio as copy progress, but it is recalculated only when a file name
        /// is reported.
        /// </summary>
        private void CalculateOverallVerificationProgress()
        {
            if (TotalBytesToProcess > 0)
            {
                var valProgress = Convert.ToInt32(Math.Round((double)CurrentBytesProcessed /
                                                             TotalBytesToProcess * 100, 0));

                if (valProgress != ValidationProgress)
                {
                    ValidationProgress = valProgress;
                }
            }
        }

        private void StartStopDurationMeasurement(bool start)
        {
            // Time measuring
            if (start)
            {
                m_StopWatch.Start();
                m_UpdateElapsedTimer.Start();
            }
            else
            {
                m_StopWatch.Stop();
                m_UpdateElapsedTimer.Stop();
                // Stores the final elapsed time once, after both the stopwatch and the timer have
                // stopped.
                ElapsedTime = m_StopWatch.Elapsed;
            }
        }

        /// <summary>
        /// CallerMemberName supplies the caller's name, but every caller here passes nameof
        /// explicitly.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] String propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Runs on a timer thread every 500 ms while the transfer runs, republishing the elapsed
        /// time together with a refresh signal.
        /// </summary>
        private void M_UpdateElapsedTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            ElapsedTime = m_StopWatch.Elapsed;
            PropertiesUpdated = true;
        }

        public static Guid GetUniqueIdentifier(SourceDrive source, DestinationDrive destination)
        {
            var md5 = VerificationLogic.GetHashAlgoritm(HashTypeEnum.MD5);
            // Hashes the concatenated source path and identifier followed by the destination path
            // and identifier, encoded with Encoding.Default. MD5 produces exactly the 16 bytes
            // that the Guid byte-array constructor requires.
            var hash = md5.ComputeHash(Encoding.Default.GetBytes($@"{source.Path}{source.Identifier}{destination.Path}{destination.Identifier}"));

            return new Guid(hash);
        }
    }
}
