/*
 * Copies a queue of files and folders from one source to several destinations on parallel threads:
 * one reader thread fills a block buffer that each destination writer consumes, along with an
 * optional read hash thread and optional write hash threads. Two kinds of shared object pace the
 * threads. A ThreadProcessSynchronization hands each queued process to all consumers, and a
 * ThreadBlockSynchronization per block stream hands each read block on. The reader publishes a
 * process, produces its own result for it, then publishes the next, at which point the results of
 * the previous process go to the result queue. Execute starts all threads and blocks until every
 * one of them returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using IBusinessLogic.Entities.Process;
using IBusinessLogic.Types;
using Utilities.FileSystem;
using ExecutionLogic.DataModels;
using ExecutionLogic.Process;

namespace ExecutionLogic.Logic
{
	public class ConcurrentFileCopyProcessor
	{
		protected static readonly log4net.ILog m_Logger = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Consumed only by the reader thread; Execute starts nothing when it is empty.
		/// </summary>
		private Queue<IProcess> m_ProcessQueue;
		/// <summary>
		/// Supplied by the caller and cancelled by Cancel once every destination is cancelled,
		/// which stops the reader and the read hash thread.
		/// </summary>
		private CancellationTokenSource m_ReadCancelTokenSource;
		/// <summary>
		/// One per destination, shared by that destination's writer and its write hash thread, so
		/// cancelling one token stops both.
		/// </summary>
		private CancellationTokenSource[] m_WriteCancelTokenSources;

		private ThreadProcessSynchronization m_ProcessSynchronization;
		/// <summary>
		/// Carries each read block from the reader to the writers, which count as critical
		/// consumers, and to the read hash thread, which counts as non-critical.
		/// </summary>
		private ThreadBlockSynchronization m_ReadBlockSynchronization;

		private FileCopyParameters m_FileCopyParameters;
		private bool m_SourceIsWriteProtected;
		/// <summary>
		/// Filled outside any lock and then copied into the shared overlap buffer, so the next
		/// block can be read while consumers still work on the previous one.
		/// </summary>
		private byte[] m_ReadBuffer;
		private long m_TotalBytesRead;

		/// <summary>
		/// Slot 0 belongs to the reader, slots 1 onward to the processors in array order.
		/// </summary>
		private ManualResetEvent[] m_WaitHandles;
		private IThreadProcessor[] m_ThreadProcessors;
		/// <summary>
		/// Empty unless write hashing is on; each entry is reset together with the read block state
		/// whenever a new process is published.
		/// </summary>
		private ThreadBlockSynchronization[] m_WriteHashSyncs;

		private IProgress<string> m_FileProgress;
		private IProgress<long> m_ByteProgress;
		/// <summary>
		/// Bytes between two byte progress reports: 1 percent of the total, capped at 50 MiB.
		/// </summary>
		private long m_ProgressUpdateStep;
		private long m_BytesProcessedAfterUpdate;

		/// <summary>
		/// Set only by the reader, when a read fails for too much parallel execution or
		/// cancellation; ReadFiles then stops before the next process.
		/// </summary>
		private bool m_FatalException;

		private Utilities.ExtendedClasses.NotifyingConcurrentQueue<IThreadProcessResult[]> m_ResultQueue;

		public ConcurrentFileCopyProcessor(Queue<IProcess> processQueue, string[] destinations, IProgress<long> byteProgress, IProgress<string> fileProgress, CancellationTokenSource cancelTokenSource, FileCopyParameters fileCopyParameters, bool sourceIsWriteProtected, long totalBytesToProcess, ref Utilities.ExtendedClasses.NotifyingConcurrentQueue<IThreadProcessResult[]> resultQueue)
		{
			m_FileProgress = fileProgress;
			m_ByteProgress = byteProgress;
			CalculateProgressUpdateStep(totalBytesToProcess);

			m_ReadBuffer = new byte[fileCopyParameters.BufferSize];

			m_ProcessQueue = processQueue;
			m_ReadCancelTokenSource = cancelTokenSource;
			m_FileCopyParameters = fileCopyParameters;
			m_SourceIsWriteProtected = sourceIsWriteProtected;

			m_ResultQueue = resultQueue;

			CreateIThreadProcessors(destinations);
		}

		/// <summary>
		/// Builds the processor array in a fixed order: the read hash thread first if enabled, then
		/// for each destination its writer followed by its write hash thread if enabled. Example: 2
		/// destinations with both hashes give 2 * 2 + 1 = 5 processors: read hash, writer 1, hash
		/// 1, writer 2, hash 2.
		/// </summary>
		private void CreateIThreadProcessors(string[] destinations)
		{
			int nrThreadProcessors = destinations.Length;
			if (m_FileCopyParameters.UseWriteHashing)
			{
				nrThreadProcessors *= 2;
			}
			if (m_FileCopyParameters.UseReadHashing)
			{
				nrThreadProcessors++;
			}
			m_ThreadProcessors = new IThreadProcessor[nrThreadProcessors];

			if (m_FileCopyParameters.UseWriteHashing)
			{
				m_WriteHashSyncs = new ThreadBlockSynchronization[destinations.Length];
			}
			else
			{
				m_WriteHashSyncs = new ThreadBlockSynchronization[0];
			}

			m_ProcessSynchronization = new ThreadProcessSynchronization(nrThreadProcessors);
			// Writers are counted as critical consumers and the read hash thread as the only
			// non-critical one, so reading stops once no writer remains.
			m_ReadBlockSynchronization = new ThreadBlockSynchronization(m_FileCopyParameters.UseReadHashing ? 1 : 0, destinations.Length, m_FileCopyParameters.BufferSize);
			m_WriteCancelTokenSources = new CancellationTokenSource[destinations.Length];

			int index = 0;
			int modulus = m_FileCopyParameters.UseWriteHashing ? 2 : 1;

			if (m_FileCopyParameters.UseReadHashing)
			{
				// Like every processor, it gets id index + 1, so ids run from 1 to the processor
				// count, matching the results array whose slot 0 the reader fills.
				m_ThreadProcessors[index] = new HashProcessor(index++ + 1, ref m_ProcessSynchronization, ref m_ReadBlockSynchronization, m_ReadCancelTokenSource.Token, m_FileCopyParameters.HashType);
			}

			foreach (string destination in destinations)
			{
				// Each destination gets its own block stream from its writer to its write hash
				// thread, with the hash thread as the sole non-critical consumer and no critical
				// one.
				ThreadBlockSynchronization writeBlockSynchronization = new ThreadBlockSynchronization(1, 0, m_FileCopyParameters.BufferSize);
				CancellationTokenSource cancelTokenSourceFileWrite = new CancellationTokenSource();
				// Maps the processor index back to the destination number. Example with both
				// hashes: the second writer sits at index 3, and (3 - 1) / 2 = 1.
				m_WriteCancelTokenSources[((index - (m_FileCopyParameters.UseReadHashing ? 1 : 0)) / modulus)] = cancelTokenSourceFileWrite;
				m_ThreadProcessors[index] = new FileWriteProcessor(destination, index + 1, ref m_ProcessSynchronization, ref m_ReadBlockSynchronization, ref writeBlockSynchronization, cancelTokenSourceFileWrite.Token, m_FileCopyParameters);
				(m_ThreadProcessors[index] as FileWriteProcessor).FatalExceptionOccured += FileWriteProcessor_FatalExceptionOccured;
				index++;
				if (m_FileCopyParameters.UseWriteHashing)
				{
					// index already points past the writer, and integer division still yields the
					// destination number: 2 gives 0 and 4 gives 1 with read hashing, 1 gives 0 and
					// 3 gives 1 without.
					m_WriteHashSyncs[(index - 1) / 2] = writeBlockSynchronization;
					m_ThreadProcessors[index] = new HashProcessor(index + 1, ref m_ProcessSynchronization, ref writeBlockSynchronization, cancelTokenSourceFileWrite.Token, m_FileCopyParameters.HashType);
					index++;
				}
			}

			// One more than the processors, for the reader thread.
			m_WaitHandles = new ManualResetEvent[nrThreadProcessors + 1];
		}

		/// <summary>
		/// Converts a writer's failure into a copy result, deriving the failure reason and error
		/// number from its exception, and raises FatalExceptionOnProcessor with the writer's index
		/// unchanged.
		/// </summary>
		private void FileWriteProcessor_FatalExceptionOccured(object sender, int index, FileProcessFailure failure)
		{
			string detailedFailureData = string.Empty;
			int errorNumber = -1;
			CopyFileResultFailure fileProcessFailure = new CopyFileResultFailure(string.Empty, failure.Target, failure.BytesProcessed, failure.Hidden, failure.LastWriteTime, failure.Extension, CopyLogic.GetFailureReasonByException(failure.Exception, false, out detailedFailureData, out errorNumber), m_FileCopyParameters.HashType, false, detailedFailureData, errorNumber);
			FatalExceptionOnProcessor?.Invoke(this, index, fileProcessFailure);
		}

		public delegate void FatalExceptionOnProcessorEventHandler(object sender, int index, IProcessFailure failure);
		public event FatalExceptionOnProcessorEventHandler FatalExceptionOnProcessor;

		/// <summary>
		/// Queues every processor and then the reader on the thread pool, each setting its own
		/// event when it returns or throws, and blocks until all events are set before disposing
		/// them.
		/// </summary>
		public void Execute()
		{
			if (m_ProcessQueue.Count > 0)
			{
				int waitHandleIndex = 1;

				// Each iteration's threadProcessor and waitHandle are fresh variables, so every
				// work item runs its own processor and sets its own event.
				foreach (IThreadProcessor threadProcessor in m_ThreadProcessors)
				{
					ManualResetEvent waitHandle = new ManualResetEvent(false);
					waitHandle.Reset();
					m_WaitHandles[waitHandleIndex++] = waitHandle;

					ThreadPool.QueueUserWorkItem(
					delegate (object _)
					{
						try
						{
							threadProcessor.Execute();
						}
						finally
						{
							waitHandle.Set();
						}
					});

				}

				m_WaitHandles[0] = new ManualResetEvent(false);
				m_WaitHandles[0].Reset();
				ThreadPool.QueueUserWorkItem(
				delegate(object _)
				{
					try
					{
						ReadFiles();
					}
					finally
					{
						m_WaitHandles[0].Set();
					}
				});

				WaitHandle.WaitAll(m_WaitHandles);
				foreach (var waitHandle in m_WaitHandles)
					waitHandle.Dispose();
			}
		}

		/// <summary>
		/// Cancels the destination at index, stopping its writer and write hash thread; once all
		/// destinations are cancelled, the read token is cancelled too, which ends the reader. A
		/// repeated call for the same index does not cancel again.
		/// </summary>
		public void Cancel(int index)
		{
			if (!m_WriteCancelTokenSources[index].IsCancellationRequested)
			{
				m_WriteCancelTokenSources[index].Cancel();
			}

			if (m_WriteCancelTokenSources.ToList().All(tokenSource => tokenSource.IsCancellationRequested))
			{
				m_ReadCancelTokenSource.Cancel();
			}
		}

		/// <summary>
		/// Publishes each queued process to the consumers, then fills result slot 0 while they
		/// work: folders and invalid entries get an immediate result, and files are read block by
		/// block. The loop ends early after a fatal read error or when no writer remains, leaving
		/// the rest of the queue untouched. A final null process marks the end and flushes the last
		/// results.
		/// </summary>
		private void ReadFiles()
		{
			while (m_ProcessQueue.Count > 0 && !m_FatalException && m_ReadBlockSynchronization.CriticalConsumersActive)
			{
				SynchronizeProcessOnThreads(m_ProcessQueue.Dequeue());
				if (m_ProcessSynchronization.Process is ProcessFolder)
				{
					m_ProcessSynchronization.ThreadProcessResults[0] = new FolderProcessSucces() { Target = (m_ProcessSynchronization.Process as ProcessFolder).DirectoryInformation.Path };
				}
				if (m_ProcessSynchronization.Process is ProcessFile || m_ProcessSynchronization.Process is ProcessRepair)
				{
					// Repair processes are read the same way, passed on through an as cast to
					// ProcessFile.
					m_ProcessSynchronization.ThreadProcessResults[0] = ReadSingleFile(m_ProcessSynchronization.Process as ProcessFile);
				}
				if (m_ProcessSynchronization.Process is ProcessInvalidFolder)
				{
					m_ProcessSynchronization.ThreadProcessResults[0] = new FolderProcessFailure() { Target = (m_ProcessSynchronization.Process as ProcessInvalidFolder).Path, Exception = new ArgumentException("Could not copy because of illegal character" ) };
				}
				if (m_ProcessSynchronization.Process is ProcessInvalidFile)
				{
					m_ProcessSynchronization.ThreadProcessResults[0] =new FileProcessFailure() { Target = (m_ProcessSynchronization.Process as ProcessInvalidFile).Path, Exception = new ArgumentException("Could not copy because of illegal character" ) };
				}
			}
			SynchronizeProcessOnThreads(null);
		}

		/// <summary>
		/// Waits under the monitor until every consumer is done with the previous process,
		/// snapshots and clears the result slots, and resets all block stream states. It then
		/// advances ProcessIndex and wakes every waiter. The snapshot holds the previous process's
		/// results and is enqueued after the lock is released; the first call enqueues the still
		/// empty array from construction.
		/// </summary>
		private void SynchronizeProcessOnThreads(IProcess process)
		{
			IThreadProcessResult[] threadProcessResults = null;
			//wait until for consumer threads to process + set Process to empty
			Monitor.Enter(m_ProcessSynchronization);
			try
			{
				// Looping guards against waking before the last consumer has reported.
				while (!m_ProcessSynchronization.ProcessedByAllConsumers)
				{
					Monitor.Wait(m_ProcessSynchronization);
				}

				threadProcessResults = new IThreadProcessResult[m_ProcessSynchronization.ThreadProcessResults.Length];

				Array.Copy(m_ProcessSynchronization.ThreadProcessResults, threadProcessResults, m_ProcessSynchronization.ThreadProcessResults.Length);

				m_ProcessSynchronization.Process = process;
				Array.Clear(m_ProcessSynchronization.ThreadProcessResults, 0, m_ProcessSynchronization.ThreadProcessResults.Length);

				// Also drops consumers that failed fatally, so later hand-overs no longer wait for
				// them.
				m_ProcessSynchronization.ResetProcessedCount();

				if (process == null)
				{
					m_ProcessSynchronization.FinishedProcessing = true;
				}
				else
				{
					m_ProcessSynchronization.FinishedProcessing = false;
				}

				// Each block state is locked while the process monitor is held, so the lock order
				// is process first, then block.
				lock (m_ReadBlockSynchronization)
				{
					m_ReadBlockSynchronization.ResetState();
				}
				foreach (ThreadBlockSynchronization threadBlockSynchronization in m_WriteHashSyncs)
				{
					lock (threadBlockSynchronization)
					{
						threadBlockSynchronization.ResetState();
					}
				}

				m_ProcessSynchronization.ProcessIndex++;

				Monitor.PulseAll(m_ProcessSynchronization);
			}
			catch
			{
			}
			finally
			{
				Monitor.Exit(m_ProcessSynchronization);
			}
			m_ResultQueue.Enqueue(threadProcessResults);
		}

		/// <summary>
		/// Reads one file in buffer-size blocks and hands each block to the consumers. It returns
		/// success with the bytes actually read, even when reading stopped because no writer was
		/// left or every writer had failed. Any exception, including a cancellation thrown while
		/// handing over a block, gives a failure result instead.
		/// </summary>
		private IThreadProcessResult ReadSingleFile(ProcessFile process)
		{
			m_FileProgress.Report(process.FileInformation.FileName);
			IThreadProcessResult threadProcessResult = null;
			long bytesProcessed = 0;

			try
			{
				System.IO.FileStream fileStream = null;
				int bytesRead = 0;
				using (fileStream = StreamHelper.GetInputStream(process.FileInformation.FullName, m_SourceIsWriteProtected, false, m_FileCopyParameters.UseAsyncIORead, m_FileCopyParameters.UseReadCache, m_FileCopyParameters.BufferSize))
				{
					if (process.FileInformation.Size == 0)//make sure empty files are also copied
					{
						CopyReadBufferToOverlapBuffer(0, true);
					}
					else
					{
						while (bytesProcessed < process.FileInformation.Size && m_ReadBlockSynchronization.CriticalConsumersActive && !m_ReadBlockSynchronization.ExceptionOnAllCriticalConsumers)
						{
							// A full buffer is read directly when read cache is on or at least
							// BufferSize bytes remain. Example with size 10 and buffer 4: reads at
							// 0 and 4 take this branch, while at 8 only 2 bytes remain and the
							// else branch reads the tail.
							if (m_FileCopyParameters.UseReadCache || bytesProcessed <= (process.FileInformation.Size - m_FileCopyParameters.BufferSize))
							{
								bytesRead = fileStream.Read(m_ReadBuffer, 0, m_FileCopyParameters.BufferSize);
							}
							else if ((process.FileInformation.Size - bytesProcessed) < m_FileCopyParameters.BufferSize)
							{
								// For the tail, the stream is closed and reopened with the read
								// cache argument set to true, then positioned at bytesProcessed so
								// no byte is read twice.
								fileStream.Close();
								fileStream.Dispose();
								using (fileStream = StreamHelper.GetInputStream(process.FileInformation.FullName, m_SourceIsWriteProtected, false, m_FileCopyParameters.UseAsyncIORead, true, m_FileCopyParameters.BufferSize))
								{
									fileStream.Seek(bytesProcessed, System.IO.SeekOrigin.Begin);
									bytesRead = fileStream.Read(m_ReadBuffer, 0, m_FileCopyParameters.BufferSize);
								}
							}
							bytesProcessed += bytesRead;
							m_TotalBytesRead += bytesRead;
							m_BytesProcessedAfterUpdate += bytesRead;

							// The remainder above the step is kept. Example: with a step of 10 MB
							// and 12 MB accumulated, the total is reported and 2 MB carry over. A
							// step of 0, from under 100 bytes in total, reports after every
							// non-empty block.
							if (m_BytesProcessedAfterUpdate > m_ProgressUpdateStep)
							{
								m_ByteProgress.Report(m_TotalBytesRead);
								m_BytesProcessedAfterUpdate -= m_ProgressUpdateStep;
							}
							// lastBlock is true only for the block that brings bytesProcessed up
							// to the file size.
							CopyReadBufferToOverlapBuffer(bytesRead, bytesProcessed == process.FileInformation.Size);
						}
					}

					// No further blocks of this file will come, so consumers still waiting for one
					// are woken with the failed flag.
					if (!m_ReadBlockSynchronization.CriticalConsumersActive || m_ReadBlockSynchronization.ExceptionOnAllCriticalConsumers)
					{
						//wait for all threads to finished with block and pulse
						lock (m_ReadBlockSynchronization)
						{
							m_ReadBlockSynchronization.ProducerFailed = true;
							Monitor.PulseAll(m_ReadBlockSynchronization);
						}
					}
					threadProcessResult = new FileProcessSucces() { Target = process.FileInformation.FullName, BytesProcessed = bytesProcessed, Hidden = process.FileInformation.Hidden, LastWriteTime = process.FileInformation.LastWriteTime, Extension = process.FileInformation.Extension };
				}
			}
			catch (Exception exception)
			{
				string detailedFailureData;
				int errorNumber;
				CopyFileFailureReason failureReason = CopyLogic.GetFailureReasonByException(exception, true, out detailedFailureData, out errorNumber);
				// Only these two reasons stop ReadFiles; any other failure fails just this file.
				m_FatalException = failureReason == CopyFileFailureReason.TooMuchParallelExecution || failureReason == CopyFileFailureReason.CANCELED;

				lock (m_ReadBlockSynchronization)
				{
					// Consumers are woken with an empty failed block and told whether the failure
					// was fatal.
					m_ReadBlockSynchronization.ProducerFailed = true;
					m_ReadBlockSynchronization.BytesInOverlapBuffer = 0;
					m_ReadBlockSynchronization.FatalExceptionOnProducer = m_FatalException;
					Monitor.PulseAll(m_ReadBlockSynchronization);
				}

				threadProcessResult = new FileProcessFailure() { Target = process.FileInformation.FullName, Exception = exception, Message = exception.Message, BytesProcessed = bytesProcessed, Hidden = process.FileInformation.Hidden, LastWriteTime = process.FileInformation.LastWriteTime };
			}
			return threadProcessResult;
		}

		/// <summary>
		/// Waits until every consumer has taken the previous block or the read token is cancelled,
		/// throwing OperationCanceledException in the latter case. It then copies the new block
		/// into the shared buffer, resets the per-block counters, drops fatally failed consumers
		/// and advances BlockIndex before waking all waiters.
		/// </summary>
		private void CopyReadBufferToOverlapBuffer(int bytesRead, bool lastBlock)
		{
			Monitor.Enter(m_ReadBlockSynchronization);
			try
			{
				while (!m_ReadBlockSynchronization.ProcessedByAllConsumers && !m_ReadCancelTokenSource.IsCancellationRequested)
				{
					Monitor.Wait(m_ReadBlockSynchronization);
				}
				m_ReadCancelTokenSource.Token.ThrowIfCancellationRequested();

				Buffer.BlockCopy(m_ReadBuffer, 0, m_ReadBlockSynchronization.OverlapBuffer, 0, bytesRead);

				m_ReadBlockSynchronization.BytesInOverlapBuffer = bytesRead;
				m_ReadBlockSynchronization.ProcessedByConsumerCount = 0;
				m_ReadBlockSynchronization.ProducerFailed = false;
				m_ReadBlockSynchronization.LastBlock = lastBlock;
				// Consumers that failed fatally on the previous block leave the counts here, so
				// later blocks no longer wait for them.
				m_ReadBlockSynchronization.ResetFatalExceptions();

				m_ReadBlockSynchronization.BlockIndex++;

				Monitor.PulseAll(m_ReadBlockSynchronization);
			}
			catch
			{
				throw;
			}
			finally
			{
				Monitor.Exit(m_ReadBlockSynchronization);
			}
		}

		/// <summary>
		/// Example: a 1 GiB total gives a step of 10,737,418 bytes, while 10 GiB would give
		/// 107,374,182 and is capped at 52,428,800.
		/// </summary>
		private void CalculateProgressUpdateStep(long totalBytesToProcess)
		{
			m_ProgressUpdateStep = totalBytesToProcess / 100;//updaten per 1%
			if (m_ProgressUpdateStep > 50 * 1024 * 1024)//updaten per 50MB
			{
				m_ProgressUpdateStep = 50 * 1024 * 1024;
			}
			m_BytesProcessedAfterUpdate = 0;
		}
	}
}
