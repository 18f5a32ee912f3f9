/*
 * Hashes the blocks of each item whose data another thread publishes through a shared block
 * synchronization object, in the form that FileWriteProcessor.WriteDataBuffer uses. Execute
 * follows the same item handshake as the writer: it waits for ProcessIndex to change, handles the
 * item and pulses back. Only file, verify and repair items are hashed; the hash becomes an
 * uppercase hex string that a verify item compares with its expected value. Producer failures,
 * exceptions and cancellation are counted on the shared objects, and fatal ones end the loop.
 */
using ExecutionLogic.DataModels;
using ExecutionLogic.Process;
using IBusinessLogic.Entities.Process;
using IBusinessLogic.Types;
using System;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;

namespace ExecutionLogic.Logic
{
    public class HashProcessor : IThreadProcessor
    {
        #region Fields
        protected static readonly log4net.ILog m_Logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private ThreadProcessSynchronization m_ProcessSynchronization;
        private ThreadBlockSynchronization m_BlockSynchronization;
        private HashTypeEnum m_HashType;
        private bool m_FatalExceptionOrCanceled;
        private byte[] m_HashBuffer;
        private CancellationToken m_CancelToken;
        #endregion

        #region Properties
        public int Index { get; private set; }

        #endregion

        #region Constructor
        public HashProcessor(int index, ref ThreadProcessSynchronization processSynchronization, ref ThreadBlockSynchronization blockSynchronization, CancellationToken cancelToken, HashTypeEnum hashType)
        {
            m_CancelToken = cancelToken;

            Index = index;
            m_ProcessSynchronization = processSynchronization;
            m_BlockSynchronization = blockSynchronization;

            m_HashType = hashType;
            // Private copy of each block, so hashing can run outside the lock while the shared
            // buffer is refilled.
            m_HashBuffer = new byte[blockSynchronization.OverlapBuffer.Length];
        }
        #endregion

        #region Methods
        public void Execute()
        {
            int index = 0;

            // The loop also stops when the block producer reports a fatal failure.
            while (!m_ProcessSynchronization.FinishedProcessing && !m_BlockSynchronization.FatalExceptionOnProducer && !m_FatalExceptionOrCanceled)
            {
                #region Wait for file to process
                lock (m_ProcessSynchronization)
                {
                    while (m_ProcessSynchronization.ProcessIndex == index)
                    {
                        Monitor.Wait(m_ProcessSynchronization);
                    }
                    ++index;
                }
                #endregion

                #region Process file
                // Other item kinds are not hashed; they only take part in the done signal below.
                if (!m_ProcessSynchronization.FinishedProcessing && (m_ProcessSynchronization.Process is ProcessFile || m_ProcessSynchronization.Process is ProcessVerify || m_ProcessSynchronization.Process is ProcessRepair))
                {
                    m_ProcessSynchronization.ThreadProcessResults[Index] = HashSingleFile();
                }
                #endregion

                #region Signal that process is done
                lock (m_ProcessSynchronization)
                {
                    m_ProcessSynchronization.ProcessedByConsumerCount++;
                    Monitor.PulseAll(m_ProcessSynchronization);
                }

                #endregion
            }
        }

        /// <summary>
        /// Pulls blocks with CopyAndHashBlock until the one flagged last arrives or the producer
        /// fails, then builds a hash result. A new hash algorithm is created for each file and
        /// disposed afterwards.
        /// </summary>
        private IThreadProcessResult HashSingleFile()
        {
            IThreadProcessResult threadProcessResult = null;
            try
            {
                long blockIndex = 0;
                bool lastBlock = false;

                using (HashAlgorithm haRead = VerificationLogic.GetHashAlgoritm(m_HashType))
                {
                    while (!lastBlock && !m_BlockSynchronization.ProducerFailed)
                    {
                        lastBlock = CopyAndHashBlock(haRead, ref blockIndex);
                    }

                    if (m_BlockSynchronization.ProducerFailed == false)
                    {
                        // BitConverter gives "AB-CD" style text; removing the dashes yields
                        // uppercase hex such as "ABCD".
                        string hash = BitConverter.ToString(haRead.Hash).Replace("-", string.Empty);

                        if (m_ProcessSynchronization.Process is ProcessFile)
                        {
                            threadProcessResult = new HashProcessSucces()
                            {
                                Hash = hash
                            };
                        }
                        else if (m_ProcessSynchronization.Process is ProcessVerify && (m_ProcessSynchronization.Process as ProcessVerify).ExpectedHash == hash)
                        {
                            // The comparison is an exact, case-sensitive string match, so
                            // ExpectedHash has to be in the same uppercase hex form.
                            threadProcessResult = new HashProcessSucces()
                            {
                                Hash = hash
                            };
                        }
                        else
                        {
                            threadProcessResult = new HashProcessFailure()
                            {
                                Hash = hash,
                                Message = string.Format("expected hash: {0}, actual hash: {1}", (m_ProcessSynchronization.Process as ProcessVerify).ExpectedHash, hash)
                            };
                        }
                    }
                    else
                    {
                        lock (m_BlockSynchronization)
                        {
                            // A fatal producer failure makes this consumer fatal as well;
                            // otherwise it is counted as done with the block, so the producer is
                            // not left waiting.
                            if (m_BlockSynchronization.FatalExceptionOnProducer)
                            {
                                m_FatalExceptionOrCanceled = true;
                            }
                            else
                            {
                                m_BlockSynchronization.ProcessedByConsumerCount++;
                                Monitor.PulseAll(m_BlockSynchronization);
                            }
                        }

                        threadProcessResult = new HashProcessFailure()
                        {
                            Message = "error on producer"
                        };
                    }
                }
            }
            catch (OperationCanceledException ocex)
            {
                m_FatalExceptionOrCanceled = true;
                threadProcessResult = new HashProcessFailure()
                {
                    Exception = ocex,
                    Message = ocex.Message
                };
            }
            catch (Exception ex)
            {
                lock (m_BlockSynchronization)
                {
                    // Other errors are counted as non-fatal and do not stop the loop.
                    m_BlockSynchronization.ExceptionOnNonCriticalConsumerCount++;
                    Monitor.PulseAll(m_BlockSynchronization);
                }

                threadProcessResult = new HashProcessFailure()
                {
                    Exception = ex,
                    Message = ex.Message
                };
            }

            if (m_FatalExceptionOrCanceled)
            {
                // Fatal outcomes are counted on both the block and the process objects so the
                // producers stop waiting for this thread.
                lock (m_BlockSynchronization)
                {
                    m_BlockSynchronization.FatalExceptionOnNonCriticalConsumerCount++;
                    Monitor.PulseAll(m_BlockSynchronization);
                }
                lock (m_ProcessSynchronization)
                {
                    m_ProcessSynchronization.FatalExceptionOnConsumerCount++;
                    Monitor.PulseAll(m_ProcessSynchronization);
                }
            }

            return threadProcessResult;
        }

        /// <summary>
        /// Waits for the next published block, copies it and its LastBlock flag under the lock,
        /// then hashes the copy outside it. Returns the LastBlock flag.
        /// </summary>
        private bool CopyAndHashBlock(HashAlgorithm haRead, ref long blockIndex)
        {
            int bytesInBuffer;
            bool lastBlock;

            #region Wait for read of next block

            lock (m_BlockSynchronization)
            {
                // The same wait as the writer's: no block yet, or the published one was already
                // taken, unless the producer failed or cancellation was requested.
                while ((m_BlockSynchronization.BlockIndex == 0 || blockIndex == m_BlockSynchronization.BlockIndex) && !m_BlockSynchronization.ProducerFailed && !m_CancelToken.IsCancellationRequested)
                {
                    Monitor.Wait(m_BlockSynchronization);
                }
                m_CancelToken.ThrowIfCancellationRequested();

                bytesInBuffer = m_BlockSynchronization.BytesInOverlapBuffer;
                Buffer.BlockCopy(m_BlockSynchronization.OverlapBuffer, 0, m_HashBuffer, 0, bytesInBuffer);

                if (!m_BlockSynchronization.ProducerFailed)
                {
                    m_BlockSynchronization.ProcessedByConsumerCount++;
                }
                lastBlock = m_BlockSynchronization.LastBlock;

                Monitor.PulseAll(m_BlockSynchronization);
                ++blockIndex;
            }
            #endregion


            VerificationLogic.CalculateHash(haRead, m_HashBuffer, bytesInBuffer, false);

            if (lastBlock)
            {
                // Only after the block flagged as last is a further zero-length call made with the
                // flag set; haRead.Hash is read only after that.
                VerificationLogic.CalculateHash(haRead, m_HashBuffer, 0, true);
            }

            return lastBlock;
        }
        #endregion

    }
}
