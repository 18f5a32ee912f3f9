/*
 * Verifies a queue of files by reading each one on a pool thread and handing its bytes, block by
 * block, to a hash processor running on a second pool thread. Two shared monitor objects
 * coordinate them. One swaps the current file and collects the per-file result slots. The other
 * passes each read block through a shared overlap buffer. Execute starts both threads and blocks
 * until both finish, and each file handover pushes a copy of the result slots to the result queue.
 */
using LongPath;
using log4net;
using ExecutionLogic.Process;
using IBusinessLogic.Entities.Process;
using IBusinessLogic.Types;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using Utilities.ExtendedClasses;
using Utilities.FileSystem;

namespace ExecutionLogic.Logic
{
    public class FileVerificationProcessor
    {
        // Shared resources
        private readonly Queue<IProcess> m_ProcessQueue;
        /// <summary>
        /// Its token is passed to the hash processor, and CopyReadBufferToOverlapBuffer checks it
        /// before every block handover.
        /// </summary>
        private readonly CancellationTokenSource m_ReadCancelTokenSource;

        // Synchronization resources
        private ThreadProcessSynchronization m_ProcessSynchronization;
        /// <summary>
        /// Guards the shared overlap buffer. The reader publishes a new block only after
        /// ProcessedByAllConsumers reports that the previous one was consumed.
        /// </summary>
        private ThreadBlockSynchronization m_ReadBlockSynchronization;

        // Copy file parameters
        private readonly DataModels.FileVerificationParameters m_FileVerificationParameters;

        // Local resources specific to producer / consumer threads
        private readonly byte[] m_ReadBuffer;
        /// <summary>
        /// Running byte count across all files. Unlike currentFileSize in ReadSingleFile, it is
        /// never reset between files.
        /// </summary>
        private long m_TotalBytesRead;

        // Overall - Synchronization
        private ManualResetEvent[] m_WaitHandles;
        /// <summary>
        /// Built over the same synchronization instances as this class, so both threads wait and
        /// pulse on the same monitors.
        /// </summary>
        private IThreadProcessor m_HashProcessor;
        /// <summary>
        /// Set by the reader after cancellation or a DEVICENOTREADY failure. It ends the read loop
        /// and stops further files from being handed over.
        /// </summary>
        private bool m_FatalExceptionOrCanceled;

        // Results queue
        private readonly NotifyingConcurrentQueue<IThreadProcessResult[]> m_ResultQueue;

        protected static readonly ILog m_Logger =
            LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public FileVerificationProcessor(Queue<IProcess> processQueue, CancellationTokenSource cancelTokenSource, DataModels.FileVerificationParameters fileVerificationParameters, ref NotifyingConcurrentQueue<IThreadProcessResult[]> resultQueue)
        {
            // Private to the reader thread. Each block is copied into the shared OverlapBuffer, so
            // the next block can be read into this buffer while the hash thread still works on the
            // previous copy.
            m_ReadBuffer = new byte[fileVerificationParameters.BufferSize];
            m_ProcessQueue = processQueue;
            m_ReadCancelTokenSource = cancelTokenSource;
            m_FileVerificationParameters = fileVerificationParameters;
            m_ResultQueue = resultQueue;

            // The synchronization objects are built here, so they exist before Execute or
            // KickSynchronization is called.
            CreateIThreadProcessors();
        }

        private void CreateIThreadProcessors()
        {
            m_ProcessSynchronization = new ThreadProcessSynchronization(1);
            m_ReadBlockSynchronization = new ThreadBlockSynchronization(1, 0, m_FileVerificationParameters.BufferSize);
            // Both sync objects are passed by ref, so the hash processor shares the very instances
            // this class locks and pulses.
            m_HashProcessor = new HashProcessor(1, ref m_ProcessSynchronization, ref m_ReadBlockSynchronization,
                m_ReadCancelTokenSource.Token, m_FileVerificationParameters.HashType);
            // Slot 0 is signalled by the reader thread and slot 1 by the hash thread.
            m_WaitHandles = new ManualResetEvent[2];
        }

        /// <summary>
        /// Wakes every thread waiting on either monitor so that it re-checks its wait condition,
        /// for example after Cancel.
        /// </summary>
        public void KickSynchronization()
        {
            lock (m_ProcessSynchronization)
                Monitor.PulseAll(m_ProcessSynchronization);

            lock (m_ReadBlockSynchronization)
                Monitor.PulseAll(m_ReadBlockSynchronization);
        }

        public void Execute()
        {
            // With an empty queue no thread starts and Execute returns at once.
            if (m_ProcessQueue.Count > 0)
            {
                m_WaitHandles[1] = new ManualResetEvent(false);
                m_WaitHandles[1].Reset();

                // The hash thread is queued first. The finally sets its handle even if Execute
                // throws, so WaitAll cannot hang on it.
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        m_HashProcessor.Execute();
                    }
                    finally
                    {
                        m_WaitHandles[1].Set();
                    }
                });

                m_WaitHandles[0] = new ManualResetEvent(false);
                m_WaitHandles[0].Reset();

                // The reader thread drives the per-file handovers, and its finally likewise
                // guarantees that its handle is set.
                ThreadPool.QueueUserWorkItem(_ =>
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

                // Blocks the caller until both threads have finished; only then are the events
                // disposed.
                WaitHandle.WaitAll(m_WaitHandles);
                foreach (var waitHandle in m_WaitHandles)
                    waitHandle.Dispose();
            }
        }

        /// <summary>
        /// Cancels only once; later calls see IsCancellationRequested and do nothing.
        /// </summary>
        public void Cancel(int index)
        {
            if (!m_ReadCancelTokenSource.IsCancellationRequested)
                m_ReadCancelTokenSource.Cancel();
        }

        /// <summary>
        /// Producer loop: each pass hands over the next file, then reads it and stores its result
        /// in slot 0. Trace for a queue [A, B]. The first handover sets Process to A. The second
        /// dequeues A, publishes A's results and sets B. The third dequeues B, publishes B's
        /// results and leaves Process null, so the loop ends with the queue empty.
        /// </summary>
        private void ReadFiles()
        {
            while (m_ProcessQueue.Count > 0 && !m_FatalExceptionOrCanceled && m_ReadBlockSynchronization.ConsumersActive)
            {
                SynchronizeProcessOnThreads();

                // Process is null once the queue has run out or a fatal error has stopped
                // handovers, and then nothing is read.
                if (m_ProcessSynchronization.Process as ProcessVerify != null)
                    m_ProcessSynchronization.ThreadProcessResults[0] = ReadSingleFile(m_ProcessSynchronization.Process as ProcessVerify);
            }

            // One final handover publishes the last file's results and leaves Process null, which
            // sets FinishedProcessing so the consumer can exit. When the loop's last handover
            // already did so, the consumer may have left, and waiting for it again would hang.
            if (!m_ProcessSynchronization.FinishedProcessing)
                SynchronizeProcessOnThreads();
        }

        /// <summary>
        /// Hands the next file to the consumer. It waits until every consumer has finished the
        /// current file, then snapshots and clears the result slots. It sets Process to the queue
        /// head, which stays queued until the next call, then resets block state, bumps
        /// ProcessIndex and wakes the consumers.
        /// </summary>
        private void SynchronizeProcessOnThreads()
        {
            // The head is removed only from the second handover on, because there it is the file
            // just processed. On the first call it is the file about to start.
            if (m_ProcessQueue.Count > 0 && m_ProcessSynchronization.ProcessIndex > 0 && !m_FatalExceptionOrCanceled)
                m_ProcessQueue.Dequeue(); // Remove Item from Queue

            IThreadProcessResult[] threadProcessWithResults = null;

            lock (m_ProcessSynchronization)
            {
                try
                {
                    while (!m_ProcessSynchronization.ProcessedByAllConsumers)
                        Monitor.Wait(m_ProcessSynchronization);

                    // A copy is taken because the slots are cleared below and reused for the next
                    // file while the copy travels through the result queue.
                    threadProcessWithResults = new IThreadProcessResult[m_ProcessSynchronization.ThreadProcessResults.Length];
                    Array.Copy(m_ProcessSynchronization.ThreadProcessResults, threadProcessWithResults, m_ProcessSynchronization.ThreadProcessResults.Length);
                        
                    // Reset ProcessSynchronization properties
                    m_ProcessSynchronization.Process = null;

                    // After a fatal error the failed file is still queued; it is not handed over again.
                    if (m_ProcessQueue.Count > 0 && !m_FatalExceptionOrCanceled)
                        m_ProcessSynchronization.Process = m_ProcessQueue.Peek();

                    // Clear the results
                    Array.Clear(m_ProcessSynchronization.ThreadProcessResults, 0, m_ProcessSynchronization.ThreadProcessResults.Length);

                    m_ProcessSynchronization.ResetProcessedCount();
                    // Tells the consumer that nothing more follows; ReadFiles checks this flag to
                    // avoid an extra handover.
                    m_ProcessSynchronization.FinishedProcessing = m_ProcessSynchronization.Process == null;

                    // Block state is reset under its own lock, nested inside the process lock, so
                    // the consumer starts the new file from a reset block state.
                    lock (m_ReadBlockSynchronization)
                        m_ReadBlockSynchronization.ResetState();

                    m_ProcessSynchronization.ProcessIndex++;

                    // Pulse all consumer threads to start the next process
                    Monitor.PulseAll(m_ProcessSynchronization);
                }
                catch
                {

                }
            }
            
            // Enqueue the result after the lock
            m_ResultQueue.Enqueue(threadProcessWithResults);
        }

        /// <summary>
        /// Streams one file through the overlap buffer and returns a success only when the bytes
        /// read equal ExpectedFileSize. Example with BufferSize 4096 and a 10000-byte file: reads
        /// of 4096, 4096, 1808 and 0 give four handovers, the last with LastBlock set.
        /// </summary>
        private IThreadProcessResult ReadSingleFile(ProcessVerify process)
        {
            IThreadProcessResult res = null;

            long currentFileSize = 0;
            
            try
            {
                System.IO.FileStream fileStream = null;
                // Starts at 1 so the loop runs at least once. The final zero-byte read is still
                // handed over and marks the end of the file.
                int bytesRead = 1;
                using (fileStream = StreamHelper.GetInputStream(process.FileName, true, true, false, false, m_FileVerificationParameters.BufferSize))
                {
                    // When ConsumersActive turns false, reading stops early and the shorter size
                    // is then reported as a failure below.
                    while (bytesRead > 0 && m_ReadBlockSynchronization.ConsumersActive)
                    {
                        bytesRead = fileStream.Read(m_ReadBuffer, 0, m_FileVerificationParameters.BufferSize);
                        currentFileSize += bytesRead;
                        m_TotalBytesRead += bytesRead;

                        CopyReadBufferToOverlapBuffer(bytesRead);
                    }
                }

                // A size mismatch yields a failure without an exception, which VerificationLogic
                // maps to VERIFICATIONFAILED.
                if (currentFileSize == process.ExpectedFileSize)
                    res = new FileProcessSucces { Target = process.FileName, BytesProcessed = currentFileSize, Extension = process.Extension };
                else
                    res = new FileProcessFailure { Target = process.FileName, BytesProcessed = currentFileSize, Extension = process.Extension,  Message = string.Format("expected size: {0}, actual size: {1}", process.ExpectedFileSize, currentFileSize) };
            }
            catch (OperationCanceledException exc)
            {
                // Cancellation always stops the whole run, not just this file.
                m_FatalExceptionOrCanceled = true;

                // Under the block lock the consumers learn that the producer failed, see an empty
                // buffer and are woken, so they do not wait for a block that will never come.
                lock (m_ReadBlockSynchronization)
                {
                    m_ReadBlockSynchronization.ProducerFailed = true;
                    m_ReadBlockSynchronization.BytesInOverlapBuffer = 0;
                    m_ReadBlockSynchronization.FatalExceptionOnProducer = m_FatalExceptionOrCanceled;

                    Monitor.PulseAll(m_ReadBlockSynchronization);
                }

                res = new FileProcessFailure { Target = process.FileName, Extension = process.Extension, BytesProcessed = currentFileSize, Exception = exc, Message = exc.Message };
            }
            catch (Exception ex)
            {
                string ioResultMessage;
                int ioResultNumber;
                var failureReason = CopyLogic.GetFailureReasonByException(ex, true, out ioResultMessage, out ioResultNumber);

                // Only DEVICENOTREADY stops the run; any other failure is recorded and the next
                // file is still read.
                m_FatalExceptionOrCanceled = failureReason == CopyFileFailureReason.DEVICENOTREADY;

                lock (m_ReadBlockSynchronization)
                {
                    m_ReadBlockSynchronization.ProducerFailed = true;
                    m_ReadBlockSynchronization.BytesInOverlapBuffer = 0;
                    m_ReadBlockSynchronization.FatalExceptionOnProducer = m_FatalExceptionOrCanceled;

                    Monitor.PulseAll(m_ReadBlockSynchronization);
                }

                res = new FileProcessFailure { Target = process.FileName, Extension = process.Extension, BytesProcessed = currentFileSize, Exception = ex, Message = ex.Message };
            }

            return res;
        }

        /// <summary>
        /// Single-slot handover: waits until every consumer has taken the previous block, unless
        /// cancelled, then publishes this one.
        /// </summary>
        private void CopyReadBufferToOverlapBuffer(int bytesRead)
        {
            lock (m_ReadBlockSynchronization)
            {
                try
                {
                    while (!m_ReadBlockSynchronization.ProcessedByAllConsumers && !m_ReadCancelTokenSource.IsCancellationRequested)
                        Monitor.Wait(m_ReadBlockSynchronization);

                    // If the wait ended through cancellation, this throw reaches the
                    // OperationCanceledException handler in ReadSingleFile.
                    m_ReadCancelTokenSource.Token.ThrowIfCancellationRequested();

                    // Copy Entire Buffer
                    Buffer.BlockCopy(m_ReadBuffer, 0, m_ReadBlockSynchronization.OverlapBuffer, 0, bytesRead);
                    m_ReadBlockSynchronization.BytesInOverlapBuffer = bytesRead;

                    // Signal Consumer Threads
                    m_ReadBlockSynchronization.ProcessedByConsumerCount = 0;
                    m_ReadBlockSynchronization.ProducerFailed = false;
                    // True only for the zero-byte read at end of file.
                    m_ReadBlockSynchronization.LastBlock = bytesRead == 0;
                    m_ReadBlockSynchronization.ResetFatalExceptions();
                    m_ReadBlockSynchronization.BlockIndex += 1;

                    Monitor.PulseAll(m_ReadBlockSynchronization);
                }
                catch
                {
                    throw;
                }
            }
        }
    }
}
