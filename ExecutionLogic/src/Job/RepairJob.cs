using EventLogging;
using EventLogging.Interfaces;
using ExecutionLogic.DataModels;
using ExecutionLogic.Logic;
using ExecutionLogic.Process;
using IBusinessLogic.Entities.Drive;
using IBusinessLogic.Entities.Job;
using IBusinessLogic.Entities.Process;
using IBusinessLogic.Entities.WorkFlow;
using IBusinessLogic.Types;
using log4net;
using LongPath;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using Utilities.ExtendedClasses;
using Utilities.Formatting;

namespace ExecutionLogic.Job
{
	/// <summary>
	/// Repairs one file that failed verification by copying it again from an alternative connected
	/// source onto the failed destination path.
	/// </summary>
	public class RepairJob : IRepairJob
	{
		private static readonly ILog m_Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		private readonly object m_Lock = new object();
		private VerificationAndRepairInformation m_VerificationAndRepairInformation;

		/// <summary>
		/// Measures the time spent executing this Repair
		/// </summary>
		private Stopwatch m_StopWatch;

		private long m_TotalBytesToProcess;

		private Queue<IProcess> m_ProcessQueue;

		/// <summary>
		/// Handles pausing, resuming and cancelling
		/// </summary>
		private CancellationTokenSource m_TokenSource;

		private ConcurrentFileCopyProcessor m_ConcurrentFileCopyProcessor;
		private NotifyingConcurrentQueue<IThreadProcessResult[]> m_ResultQueue;

		private FileCopyParameters m_FileCopyParameters;

		private string m_Destination;

		public string CurrentFile { get; private set; }

		public int RepairProgress { get; private set; }

		public Guid Identifier { get; private set; }
		public JobStatus Status { get; private set; }
		public TimeSpan ElapsedTime { get; private set; }
		public TimeSpan ExpectedTimeRemaining { get; private set; }

		public SourceDrive SourceDrive { get; private set; }
		public DateTime CreationTime { get; private set; }
		public List<Tuple<SourceDrive, string>> PossibleSources { get; private set; }
		public DestinationDrive DestinationDrive { get; private set; }

		public List<IProcessResult> ProcessResults { get; }

		public event JobExecutionEventHandler ExecutionEvent;

		public RepairJob(ITransferJob transferJob, bool originalSourceIsWriteProtected, List<Tuple<SourceDrive, string>> alternativeSources, VerificationResultFailure verificationResultFailure, IReadOnlyList<IWorkFlow> workFlows, VerificationAndRepairInformation verificationAndRepairInformation)
		{
			CreationTime = DateTime.UtcNow;

			SourceDrive = transferJob.SourceDrive;
			DestinationDrive = transferJob.DestinationDrive;
			PossibleSources = alternativeSources;
			m_VerificationAndRepairInformation = verificationAndRepairInformation;

			Identifier = Guid.NewGuid();
			RepairProgress = 0;
			ElapsedTime = default(TimeSpan);
			ExpectedTimeRemaining = default(TimeSpan);

			ProcessResults = new List<IProcessResult>();

			Status = JobStatus.WAITING_TO_START;

			m_StopWatch = new Stopwatch();
			m_TokenSource = new CancellationTokenSource();

			// The copy settings come from the first copy workflow; First throws if the list has
			// none.
			m_FileCopyParameters = ExecutionLogic.Process.CopyLogic.GetCurrentFileCopyParameters((WorkFlowCopy)workFlows.First(wf => wf is WorkFlowCopy));

			m_Destination = verificationResultFailure.Source;
			// The byte count reported by the failed verification is used only for the log
			// messages.
			m_TotalBytesToProcess = verificationResultFailure.BytesProcessed;
		}

		public void Cancel()
		{
			// A job that never ran only changes status; there is no token use or timing to stop
			// yet.
			if (Status == JobStatus.WAITING_TO_START)
			{
				Status = JobStatus.CANCELED;
			}

			// Canceled is accepted again so a repeated cancel stops the stopwatch and token once
			// more without raising an error.
			if (Status == JobStatus.ADDED_TO_THREADPOOL || Status == JobStatus.BUSY || Status == JobStatus.CANCELED)
			{
				Status = JobStatus.CANCELED;
				StartStopDurationMeasurement(false);
				m_TokenSource.Cancel();
			}
		}

		public void AddToThreadPool()
		{
			Status = JobStatus.ADDED_TO_THREADPOOL;
		}

		/// <summary>
		/// Resumes executing the state of the Repair Job.
		/// Does nothing if the state == BUSY.
		/// </summary>
		/// <param name="stateInfo"> variable that's used by the threadpool, not used but necessary </param>
		public void Execute(object stateInfo)
		{
			// The lock and the BUSY check keep two thread-pool calls from running the same
			// queue at the same time.
			lock (m_Lock)
			{
				if (Status != JobStatus.BUSY)
				{
					m_Logger.Debug($"Executing Repair {Identifier} with {m_ProcessQueue.Count} process");

					Status = JobStatus.BUSY;
					StartStopDurationMeasurement(true);
					InvokeExecutionEvent();

					//Reset the tokensource so that when changing states, it doesn't start unintended
					m_TokenSource = new CancellationTokenSource();

					ExecuteProcessQueue();
				}
				else
				{
					m_Logger.Debug($"Repair {Identifier} was already started");
				}
			}
		}

		/// <summary>
		/// Pauze the state of the Repair Job.
		/// </summary>
		public void Pauze()
		{
			Status = JobStatus.PAUSED;
			StartStopDurationMeasurement(false);
			m_TokenSource.Cancel();
			InvokeExecutionEvent();
		}

		private void ExecuteProcessQueue()
		{
			m_ResultQueue = new NotifyingConcurrentQueue<IThreadProcessResult[]>();
			m_ResultQueue.ItemEnqueued += ResultQueue_ItemEnqueued;

			// The queue is empty when no connected drive held the file; no processor is started
			// then and the job ends as FAILED below. The processor empties the queue,
			// so whether it held a source is taken before it runs.
			bool sourceFound = m_ProcessQueue.Count() > 0;
			if (sourceFound)
			{
				IProgress<string> progressFilename = new Progress<string>();
				IProgress<long> progressPosition = new Progress<long>();
				// The copy writes back over the path that failed verification, and the size is
				// taken from the first queued repair, which is the only one
				// DetermineSourceToRepairFrom ever enqueues.
				m_ConcurrentFileCopyProcessor = new ConcurrentFileCopyProcessor(m_ProcessQueue, new string[] { m_Destination }, progressPosition, progressFilename, m_TokenSource, m_FileCopyParameters, SourceDrive.Drive.WriteProtected, (m_ProcessQueue.Peek() as ProcessRepair).FileInformation.Size, ref m_ResultQueue);

				m_ConcurrentFileCopyProcessor.Execute();
			}

			// Results can still be queued once the copy processor returns; draining them here
			// means ProcessResults and the repair counters are complete before the final status is
			// set.
			while (m_ResultQueue.Count > 0)
			{
				ResultQueue_ItemEnqueued(this);
			}

			if (m_TokenSource.IsCancellationRequested)
			{
				// A pause also cancels the token, so a paused job must not be finished here; it
				// stays PAUSED and Execute can resume it later.
				if (Status != JobStatus.PAUSED)
				{
					FinishRepairJob(JobStatus.CANCELED);
					m_Logger.Debug($"Canceled executing Repair {Identifier} after {m_StopWatch.Elapsed.ToFormattedString()}, Status is {Status} (total size was {m_TotalBytesToProcess.FormatAsExplorerFileSize()})");
				}
			}
			else
			{
				if (!sourceFound)
				{
					FinishRepairJob(JobStatus.FAILED);
					m_Logger.Debug($"Finished executing Repair {Identifier} in {m_StopWatch.Elapsed.ToFormattedString()}, Status is {Status} (no source to repair from found)");
					return;
				}
				else
				{
					FinishRepairJob(JobStatus.SUCCEEDED);
					m_Logger.Debug($"Finished executing Repair {Identifier} in {m_StopWatch.Elapsed.ToFormattedString()}, Status is {Status} (total size was {m_TotalBytesToProcess.FormatAsExplorerFileSize()})");
				}
			}
		}

		private void FinishRepairJob(JobStatus status)
		{
			StartStopDurationMeasurement(false);
			// The completion event is logged only once both verification and repair are marked
			// finished, and only by the first job to see it (FinalState is still unset); otherwise
			// only the job status changes. The verification job takes the same lock.
			lock (m_VerificationAndRepairInformation)
			if (m_VerificationAndRepairInformation.VerificationFinished == true && m_VerificationAndRepairInformation.RepairFinished == true && m_VerificationAndRepairInformation.FinalState == null)
			{
				m_VerificationAndRepairInformation.FinalState = status.ToString();
				EventLogsProvider.Instance.VerificationAndRepairCompleted(m_VerificationAndRepairInformation);
			}
			Status = status;
			InvokeExecutionEvent();
		}

		private void ResultQueue_ItemEnqueued(object sender)
		{
			IThreadProcessResult[] results;
			if (m_ResultQueue.TryDequeue(out results))
			{
				// Only the first processed result is used, since a repair copies a single file; a
				// null result is not stored but is still passed on and adds no count.
				IProcessResult result = CopyLogic.ProcessIThreadProcessResult(results, m_FileCopyParameters)[0];
				if (result != null)
				{
					ProcessResults.Add(result);
				}
				AddResultToVerificationAndRepairInformation(result);
			}
		}

		private void StartStopDurationMeasurement(bool start)
		{
			if (start)
			{
				m_StopWatch.Start();
			}
			else
			{
				m_StopWatch.Stop();
			}
		}

		private void InvokeExecutionEvent()
		{
			ExecutionEvent?.Invoke(this, new JobExecutionEventArgs());
		}

		/// <summary>
		/// Must run before Execute, which reads m_ProcessQueue. If the destination drive is not
		/// connected, the queue stays empty and no failure result is recorded.
		/// </summary>
		public void DetermineSourceToRepairFrom(List<IBusinessLogic.Entities.Drive.Drive> connectedDrives)
		{
			m_ProcessQueue = new Queue<IProcess>();
			if (connectedDrives.Any(drive => drive.DriveLetter == DestinationDrive.DriveLetter))
				{
					bool anyFilesToRepairFrom = false;
				    foreach (var possibleSource in PossibleSources)
				    {
						// The first connected alternative whose file still exists becomes the
						// source; SourceDrive is switched even for a connected drive that turns
						// out to lack the file.
						if (connectedDrives.Any(drive => drive.DriveLetter == possibleSource.Item1.DriveLetter))
						{
							SourceDrive = possibleSource.Item1;
							if (File.Exists(possibleSource.Item2))
						    {
							    m_ProcessQueue.Enqueue(new ProcessRepair(possibleSource.Item2));
							    anyFilesToRepairFrom = true;
							    break;
						    }
						}
					}
					if (!anyFilesToRepairFrom)
					{
						var result = new RepairResultFailure(RepairFailureReason.NOSOURCEAVAILABLE, "");
						ProcessResults.Add(result);
						AddResultToVerificationAndRepairInformation(result);
					}
			}
		}

		private void AddResultToVerificationAndRepairInformation(IProcessResult processResult)
		{
			if(processResult is CopyFileResultSucces)
			{
				 m_VerificationAndRepairInformation.AddRepairedFile();
			}
			else if (processResult is CopyFileResultFailure)
			{
				m_VerificationAndRepairInformation.AddRepairFailure(); 
			}
			else if (processResult is RepairResultFailure)
			{
				m_VerificationAndRepairInformation.AddRepairFailure();
			}
		}
    }
}
