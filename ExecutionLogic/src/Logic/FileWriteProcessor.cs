/*
 * Writes each item that a producer publishes through shared synchronization objects: it creates
 * folders, streams files block by block from a shared read buffer onto disk, and writes repair
 * items to a .tmp sibling that is then moved over the target. Execute waits for a new item,
 * handles it, stores the outcome in ThreadProcessResults at this processor's Index and pulses
 * back. When write hashing is on, WriteDataBuffer reads back the bytes it wrote and republishes
 * them on the hash synchronization object. Failures are counted on these objects so the other
 * threads stop waiting, and cancellation or a fatal failure ends the loop.
 */
using ExecutionLogic.DataModels;
using ExecutionLogic.Process;
using IBusinessLogic.Entities.Process;
using IBusinessLogic.Types;
using System;
using System.Reflection;
using System.Threading;
using Utilities.FileSystem;
using LongPath;

namespace ExecutionLogic.Logic
{
    public class FileWriteProcessor : IThreadProcessor
    {
        #region Constants/Delegates
        public delegate void FatalExceptionEventHandler(object sender, int index, FileProcessFailure failure);
        #endregion

        #region Fields
        public CancellationToken m_CancelToken;
        private ThreadProcessSynchronization m_ProcessSynchronization;
        private ThreadBlockSynchronization m_ReadBlockSynchronization;
        /// <summary>
        /// This processor is the producer on this object: it publishes read-back blocks into it and
        /// sets ProducerFailed when it stops a file early.
        /// </summary>
        private ThreadBlockSynchronization m_HashBlockSynchronization;

        private FileCopyParameters m_FileCopyParameters;

        /// <summary>
        /// Private copy of each read block, so the shared read buffer can be refilled while this
        /// thread is still writing; it is sized to that buffer.
        /// </summary>
        private byte[] m_WriteBuffer;
        /// <summary>
        /// Running byte count over all files; it is never reset here.
        /// </summary>
        private long m_TotalBytesWritten;
        private byte[] m_ReadBuffer;
        private string m_DestinationRoot;
        /// <summary>
        /// Set by the last folder item: true when that folder was just created (or its creation
        /// threw), which lets WriteSingleFile skip the existence and duplicate-name check for later
        /// files. It starts false, so files before any folder are checked.
        /// </summary>
        private bool m_DirectoryCreated;
        /// <summary>
        /// Once set, Execute leaves its loop after the current item; only the two catch blocks in
        /// WriteSingleFile set it.
        /// </summary>
        private bool m_FatalExceptionOrCanceled;

        protected static readonly log4net.ILog m_Logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        #endregion

        #region Properties
        public int Index { get; private set; }
        #endregion

        #region Events
        /// <summary>
        /// Raised from WriteSingleFile with Index and the failure result when a write ends in
        /// cancellation or in a failure classed as fatal.
        /// </summary>
        public event FatalExceptionEventHandler FatalExceptionOccured;
        #endregion

        #region Constructor
        public FileWriteProcessor(string destinationRoot, int index, ref ThreadProcessSynchronization processSynchronization, ref ThreadBlockSynchronization readSynchronization, ref ThreadBlockSynchronization hashSynchronization, CancellationToken cancelToken, FileCopyParameters fileCopyParameters)
        {
            m_CancelToken = cancelToken;

            m_DestinationRoot = destinationRoot;

            Index = index;
            m_ProcessSynchronization = processSynchronization;
            m_ReadBlockSynchronization = readSynchronization;
            m_HashBlockSynchronization = hashSynchronization;
            // Both buffers take their sizes from the shared overlap buffers, since whole blocks
            // are copied between them with Buffer.BlockCopy.
            m_WriteBuffer = new byte[m_ReadBlockSynchronization.OverlapBuffer.Length];
            m_ReadBuffer = new byte[m_HashBlockSynchronization.OverlapBuffer.Length];

            m_FileCopyParameters = fileCopyParameters;
        }
        #endregion

        #region Methods
        /// <summary>
        /// Consumer loop: one pass per published item, until the producer reports
        /// FinishedProcessing or this processor hits a fatal error or cancellation.
        /// </summary>
        public void Execute()
        {
            int index = 0;

            while (!m_ProcessSynchronization.FinishedProcessing && !m_FatalExceptionOrCanceled)
            {
                #region Wait for file to process
                lock (m_ProcessSynchronization)
                {
                    // Waits until ProcessIndex differs from the count of items seen so far. For
                    // example, with index 0 the thread sleeps until ProcessIndex becomes 1; after
                    // the increment below it then waits for ProcessIndex to move past 1.
                    while (m_ProcessSynchronization.ProcessIndex == index)
                    {
                        Monitor.Wait(m_ProcessSynchronization);
                    }
                    ++index;
                }
                #endregion

                #region Reset HashblockSynchronization
                // The hash block state is reset for every item, including folders and invalid
                // entries, before any block of the new item can be published.
                lock (m_HashBlockSynchronization)
                {
                    m_HashBlockSynchronization.ResetState();
                }
                #endregion

                #region Process file
                var process = m_ProcessSynchronization.Process;

                // The type checks run in order, so an item matching more than one type takes the
                // first matching branch.
                if (process is ProcessFolder)
                {
                    var procFolder = (process as ProcessFolder);
                    // Target path is the destination root and the relative path joined by plain
                    // concatenation; the out value updates m_DirectoryCreated for the files that
                    // follow.
                    m_ProcessSynchronization.ThreadProcessResults[Index] = CreateDirectory(
                        procFolder.DirectoryInformation, string.Format("{0}{1}", m_DestinationRoot, procFolder.RelativePath), out m_DirectoryCreated);
                }
                else if (process is ProcessRepair)
                {
                    // A repair item is written to the root path with .tmp appended, then
                    // RenameFile moves it over the root path on success or deletes it on failure.
                    m_ProcessSynchronization.ThreadProcessResults[Index] = RenameFile(
                        WriteSingleFile(((ProcessRepair)process).FileInformation, string.Format("{0}.tmp", m_DestinationRoot)),
                        string.Format("{0}.tmp", m_DestinationRoot), m_DestinationRoot);
                }
                else if (process is ProcessFile)
                {
                    var procFile = (process as ProcessFile);
                    string relativeDest = string.Format("{0}{1}", m_DestinationRoot, procFile.RelativePath);
                    m_ProcessSynchronization.ThreadProcessResults[Index] = WriteSingleFile(
                        procFile.FileInformation, relativeDest);
                }
                else if (process is ProcessInvalidFile)
                {
                    // Invalid names become failures without touching the disk or the block
                    // synchronization objects.
                    m_ProcessSynchronization.ThreadProcessResults[Index] = new FileProcessFailure()
                    {
                        Target = (m_ProcessSynchronization.Process as ProcessInvalidFile).Path,
                        Message = "Illegal characters"
                    };
                }
                else if (process is ProcessInvalidFolder)
                {
                    m_ProcessSynchronization.ThreadProcessResults[Index] = new FolderProcessFailure()
                    {
                        Target = (m_ProcessSynchronization.Process as ProcessInvalidFolder).Path,
                        Message = "Illegal characters"
                    };
                }
                #endregion

                #region Signal that process is done
                // Counting this consumer as done and pulsing lets the producer move on once every
                // consumer has handled the item.
                lock (m_ProcessSynchronization)
                {
                    m_ProcessSynchronization.ProcessedByConsumerCount++;
                    Monitor.PulseAll(m_ProcessSynchronization);
                }

                #endregion
            }
}

        /// <summary>
        /// Copies one file from the shared read blocks to destination and returns a success, a
        /// skipped success or a failure. Every path signals the block objects so the reader and
        /// hashing threads do not wait for blocks this thread will not consume.
        /// </summary>
        private IThreadProcessResult WriteSingleFile(FileInformation fileInformation, string destination)
        {
            IThreadProcessResult threadProcessResult = null;
            System.IO.FileStream fileStreamWrite = null;
            long totalRead = 0;

            try
            {
                bool skipped = false;
                // May rename destination to a free "name (n).ext" form, or report that an
                // identical file is already there.
                if (!m_DirectoryCreated)
                    skipped = FileExistsOnDestination(fileInformation, ref destination);


                if (skipped == false)
                {
                    #region Create file and write buffers.
                    if (m_FileCopyParameters.WriteFiles)
                    {
                        // Presizing opens a stream, sets its length to the source size and closes
                        // it before the real stream is opened.
                        if (m_FileCopyParameters.SetFileSizeBeforeCopy)
                        {

                            fileStreamWrite = StreamHelper.GetOutputStream(destination, false, true, true, 8, false, false);
                            fileStreamWrite.SetLength(fileInformation.Size);

                            fileStreamWrite.Close();
                            fileStreamWrite.Dispose();
                        }

                        fileStreamWrite = StreamHelper.GetOutputStream(destination,
                            m_FileCopyParameters.UseAsyncIOWrite, m_FileCopyParameters.UseWriteCache, m_FileCopyParameters.FlushImmediately, m_FileCopyParameters.BufferSize, m_FileCopyParameters.UseWriteHashing, m_FileCopyParameters.SetFileSizeBeforeCopy);
                    }

                    int blockSize = m_FileCopyParameters.BufferSize;

                    long blockIndex = 0;
                    // All blocks but the last are written here; the final one goes through
                    // WriteDataBuffer with lastBlock true. With Size 10 and blockSize 4, blocks
                    // end at 4 and 8, then the 2-byte remainder is last; with Size 4 or 0 the loop
                    // body never runs. The count assumes every non-final block carries blockSize
                    // bytes.
                    while (totalRead < fileInformation.Size - blockSize && !m_ReadBlockSynchronization.ProducerFailed)
                    {
                        totalRead = WriteDataBuffer(fileStreamWrite, totalRead, false, ref blockIndex);
                    }

                    if (!m_ReadBlockSynchronization.ProducerFailed)
                    {
                        if (m_FileCopyParameters.WriteFiles && m_FileCopyParameters.UseWriteCache)
                        {
                            // With the write cache on, the last block goes through the same stream
                            // before it is closed.
                            totalRead = WriteDataBuffer(fileStreamWrite, totalRead, true, ref blockIndex);
                            fileStreamWrite.Close();
                            fileStreamWrite.Dispose();
                        }
                        else if (m_FileCopyParameters.WriteFiles)
                        {
                            fileStreamWrite.Close();
                            fileStreamWrite.Dispose();
                            // Without the write cache, the final and possibly shorter block is
                            // written through a stream reopened with the cache on, right after
                            // the bytes written so far (a preset length may lie beyond them).
                            fileStreamWrite = StreamHelper.GetOutputStream(destination, m_FileCopyParameters.UseAsyncIOWrite,
                                true, m_FileCopyParameters.FlushImmediately, m_FileCopyParameters.BufferSize, m_FileCopyParameters.UseWriteHashing, true);
                            fileStreamWrite.Seek(totalRead, System.IO.SeekOrigin.Begin);
                            totalRead = WriteDataBuffer(fileStreamWrite, totalRead, true, ref blockIndex);
                            fileStreamWrite.Close();
                            fileStreamWrite.Dispose();
                        }
                        else
                        {
                            // Without writing, the last block is still taken from the reader.
                            totalRead = WriteDataBuffer(fileStreamWrite, totalRead, true, ref blockIndex);
                        }

                        // Attributes are applied after the stream is closed, using the source
                        // file's information.
                        if (m_FileCopyParameters.WriteFileAttributes)
                        {
                            CopyLogic.SetFileAttributes(destination, fileInformation);
                        }

                        // BytesProcessed reports the source size, not the count actually written.
                        threadProcessResult = new FileProcessSucces()
                        {
                            Target = destination,
                            BytesProcessed = fileInformation.Size
                        };
                    }
                    else
                    {
                        // The reader failed mid-file: this thread is counted as done on the read
                        // block and tells hashing consumers the file will not be completed.
                        lock (m_ReadBlockSynchronization)
                        {
                            m_ReadBlockSynchronization.ProcessedByConsumerCount++;
                            Monitor.PulseAll(m_ReadBlockSynchronization);
                        }
                        lock (m_HashBlockSynchronization)
                        {
                            m_HashBlockSynchronization.ProducerFailed = true;
                            Monitor.PulseAll(m_HashBlockSynchronization);
                        }

                        threadProcessResult = new FileProcessFailure()
                        {
                            Target = destination,
                            BytesProcessed = fileInformation.Size,
                            Message = "error on producer"
                        };
                    }
                    #endregion
                }
                else
                {
                    // An identical file already exists, so nothing is written; BytesProcessed
                    // still reports the full size.
                    threadProcessResult = new FileProcessSucces()
                    {
                        Skipped = true,
                        Target = destination,
                        BytesProcessed = fileInformation.Size
                    };

                    lock (m_ReadBlockSynchronization)
                    {
                        // The skipped file is counted as a non-fatal consumer exception, so the
                        // reader stops expecting this thread to take its blocks.
                        m_ReadBlockSynchronization.ExceptionOnCriticalConsumerCount++;
                        Monitor.PulseAll(m_ReadBlockSynchronization);
                    }
                    lock (m_HashBlockSynchronization)
                    {
                        m_HashBlockSynchronization.ProducerFailed = true;
                        Monitor.PulseAll(m_HashBlockSynchronization);
                    }
                }
            }
            catch (OperationCanceledException ocex)
            {
                // Cancellation is always fatal: it is counted as a fatal critical-consumer
                // exception and hashing consumers are woken to see the token.
                m_FatalExceptionOrCanceled = true;
                lock (m_ReadBlockSynchronization)
                {
                    m_ReadBlockSynchronization.FatalExceptionOnCriticalConsumerCount++;
                    Monitor.PulseAll(m_ReadBlockSynchronization);
                }
                lock (m_HashBlockSynchronization)
                {
                    Monitor.PulseAll(m_HashBlockSynchronization);
                }

                threadProcessResult = new FileProcessFailure()
                {
                    Target = destination,
                    Exception = ocex,
                    Message = ocex.Message,
                    BytesProcessed = totalRead,
                    Extension = fileInformation.Extension
                };
            }
            catch (Exception ex)
            {
                String messageShort;
                Int32 errorCode;
                // Maps the exception to a failure reason; only permission denied, insufficient I/O
                // and disk full are treated as fatal.
                CopyFileFailureReason failureReason = CopyLogic.GetFailureReasonByException(ex, false, out messageShort, out errorCode);

                m_FatalExceptionOrCanceled = failureReason == CopyFileFailureReason.PERMISSIONDENIED ||
                    failureReason == CopyFileFailureReason.InsufficientIOError || failureReason == CopyFileFailureReason.DiskFull;
                lock (m_ReadBlockSynchronization)
                {
                    if (m_FatalExceptionOrCanceled)
                    {
                        m_ReadBlockSynchronization.FatalExceptionOnCriticalConsumerCount++;
                    }
                    else
                    {
                        m_ReadBlockSynchronization.ExceptionOnCriticalConsumerCount++;
                    }
                    Monitor.PulseAll(m_ReadBlockSynchronization);
                }
                lock (m_HashBlockSynchronization)
                {

                    // Clearing the byte count and flagging the failure stops hashing consumers;
                    // FatalExceptionOnProducer also ends their item loop when the error is fatal.
                    m_HashBlockSynchronization.ProducerFailed = true;
                    m_HashBlockSynchronization.BytesInOverlapBuffer = 0;
                    m_HashBlockSynchronization.FatalExceptionOnProducer = m_FatalExceptionOrCanceled;
                    Monitor.PulseAll(m_HashBlockSynchronization);
                }

                threadProcessResult = new FileProcessFailure()
                {
                    Target = destination,
                    Exception = ex,
                    Message = ex.Message,
                    BytesProcessed = totalRead,
                    Extension = fileInformation.Extension
                };
            }
            finally
            {
                // Closing is attempted on every path; any exception it throws is ignored,
                // including when no stream was ever opened.
                try
                {
                    fileStreamWrite.Close();
                    fileStreamWrite.Dispose();
                }
                catch { }
            }

            // A fatal outcome is also counted on the process object, so the producer learns this
            // consumer is gone before the event is raised.
            if (m_FatalExceptionOrCanceled)
            {
                lock (m_ProcessSynchronization)
                {
                    m_ProcessSynchronization.FatalExceptionOnConsumerCount++;
                    Monitor.PulseAll(m_ProcessSynchronization);
                }

                // The flag is set only in the catch blocks, which both build a FileProcessFailure,
                // so the cast yields that failure.
                FatalExceptionOccured?.Invoke(this, Index, threadProcessResult as FileProcessFailure);
            }

            return threadProcessResult;
        }

        /// <summary>
        /// Returns true when a file at destination, or at a numbered variant of it, matches the
        /// source size and both timestamps; otherwise destination becomes the first free numbered
        /// name. Example: with "d\a.txt" present but different, it tries "d\a (2).txt", then "d\a
        /// (3).txt", each built from the original name.
        /// </summary>
        private static bool FileExistsOnDestination(FileInformation fileInformation, ref string destination)
        {
            string newDestination = destination;
            int copyIndex = 2;
            bool skipped = false;
            while (!skipped && File.Exists(newDestination))
            {
                FileInfo fileInfo = new FileInfo(newDestination);
                if (fileInfo.Length == fileInformation.Size &&
                    AreDatesEqualOnLowAccuracy(fileInfo.CreationTimeUtc, fileInformation.CreationTimeUtc) &&
                    AreDatesEqualOnLowAccuracy(fileInfo.LastWriteTimeUtc, fileInformation.LastWriteTimeUtc))
                {
                    skipped = true;
                }
                else
                {
                    // create copy index in case of duplicates
                    newDestination = String.Format("{0}\\{1} ({2}){3}",
                                                    Path.GetDirectoryName(destination).TrimEnd('\\'),
                                                    Path.GetFileNameWithoutExtension(destination),
                                                    copyIndex++,
                                                    Path.GetExtension(destination));
                }
            }

            // Written back even when skipping, so the skipped result names the matching file.
            destination = newDestination;
            return skipped;
        }

        private static bool AreDatesEqualOnLowAccuracy(DateTime dateTime1, DateTime dateTime2)
        {
            // One tick is 100 ns, so 20,000,000 ticks allow timestamps less than 2 seconds apart
            // to count as equal.
            return Math.Abs(dateTime1.Ticks - dateTime2.Ticks) < 20000000;
        }

        /// <summary>
        /// Takes the next read block, writes it when writing is on, optionally republishes the
        /// written bytes for hashing, and returns totalWrite advanced by the block's byte count.
        /// </summary>
        private long WriteDataBuffer(System.IO.FileStream fileStreamWrite, long totalWrite, bool lastBlock, ref long blockIndex)
        {
            int bytesInBuffer = 0;

            #region Wait for read of next block

            lock (m_ReadBlockSynchronization)
            {
                // Sleeps while nothing has been published yet (BlockIndex 0) or the published
                // block is the one already taken, unless the reader failed or cancellation was
                // requested.
                while ((m_ReadBlockSynchronization.BlockIndex == 0 || blockIndex == m_ReadBlockSynchronization.BlockIndex) && !m_ReadBlockSynchronization.ProducerFailed && !m_CancelToken.IsCancellationRequested)
                {
                    Monitor.Wait(m_ReadBlockSynchronization);
                }
                m_CancelToken.ThrowIfCancellationRequested();

                bytesInBuffer = m_ReadBlockSynchronization.BytesInOverlapBuffer;
                // The block is copied under the lock so the reader may overwrite the shared buffer
                // once every consumer has counted it.
                Buffer.BlockCopy(m_ReadBlockSynchronization.OverlapBuffer, 0, m_WriteBuffer, 0, bytesInBuffer);

                // After a reader failure this thread is not counted here; WriteSingleFile counts
                // it instead.
                if (!m_ReadBlockSynchronization.ProducerFailed)
                {
                    m_ReadBlockSynchronization.ProcessedByConsumerCount++;
                }

                Monitor.PulseAll(m_ReadBlockSynchronization);
                // Advancing the local index makes the next call wait for a newer block.
                ++blockIndex;
            }
            #endregion

            if (m_FileCopyParameters.WriteFiles)
            {
                fileStreamWrite.Write(m_WriteBuffer, 0, bytesInBuffer);

                if (m_FileCopyParameters.UseWriteHashing)
                {
                    // The bytes just written are read back from the file, so the hash is computed
                    // from what is on disk, not from the copy in memory.
                    fileStreamWrite.Seek(-bytesInBuffer, System.IO.SeekOrigin.Current);
                    fileStreamWrite.Read(m_ReadBuffer, 0, bytesInBuffer);

                    #region Wait for write of next block

                    lock (m_HashBlockSynchronization)
                    {
                        // The previous hash block must be consumed by all hashing consumers before
                        // the buffer is overwritten.
                        while (!m_HashBlockSynchronization.ProcessedByAllConsumers && !m_CancelToken.IsCancellationRequested)
                        {
                            Monitor.Wait(m_HashBlockSynchronization);
                        }
                        m_CancelToken.ThrowIfCancellationRequested();

                        Buffer.BlockCopy(m_ReadBuffer, 0, m_HashBlockSynchronization.OverlapBuffer, 0, bytesInBuffer);
                        m_HashBlockSynchronization.BytesInOverlapBuffer = bytesInBuffer;
                        // Publishing resets the consumer count, records whether this is the final
                        // block and bumps BlockIndex, the value hashing consumers wait on.
                        m_HashBlockSynchronization.ProcessedByConsumerCount = 0;
                        m_HashBlockSynchronization.ProducerFailed = false;
                        m_HashBlockSynchronization.LastBlock = lastBlock;
                        m_HashBlockSynchronization.BlockIndex++;

                        Monitor.PulseAll(m_HashBlockSynchronization);
                    } 
                    #endregion
                }
            }

            totalWrite += bytesInBuffer;
            m_TotalBytesWritten += bytesInBuffer;

            return totalWrite;
        }

        /// <summary>
        /// Creates path unless it already exists and returns a folder result; the out value is
        /// false only when the folder already existed.
        /// </summary>
        private IThreadProcessResult CreateDirectory(DirectoryInformation directoryInformation, string path, out bool directoryCreated)
        {
            IThreadProcessResult directoryProcessResult = null;
            directoryCreated = true;
            try
            {
                var dirInfo = new DirectoryInformation(directoryInformation);
                dirInfo.Path = path;

                if (!LongPath.Directory.Exists(path))
                {
                    CopyLogic.CreateDirectory(dirInfo);
                    directoryProcessResult = new FolderProcessSucces()
                    {
                        Target = path
                    };
                }
                else
                {
                    directoryCreated = false;
                    directoryProcessResult = new FolderProcessSucces()
                    {
                        Skipped = true,
                        Target = path
                    };
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and returned as a failure rather than rethrown.
                m_Logger.ErrorFormat(String.Format("Exception on creating directory '{0}'. Message: {1}", path, ex.Message));
                directoryProcessResult = new FolderProcessFailure()
                {
                    Target = path,
                    Exception = ex,
                    Message = ex.Message
                };
            }

            return directoryProcessResult;
        }

        /// <summary>
        /// Finishes a .tmp write: on success the existing target is deleted and the temp file moved
        /// into its place; on failure the temp file is removed.
        /// </summary>
        private IThreadProcessResult RenameFile(IThreadProcessResult fileProcessResult, string oldFileName, string newFileName)
        {
            try
            {

                if (fileProcessResult is FileProcessSucces)
                {
                    if (File.Exists(newFileName))
                    {
                        File.Delete(newFileName);
                    }
                    File.Move(oldFileName, newFileName);
                }

                if (fileProcessResult is FileProcessFailure)
                {
                    if (File.Exists(oldFileName))
                    {
                        File.Delete(oldFileName);
                    }
                }
            }
            catch (Exception ex)
            {
                // An error during the move or delete replaces the incoming result with a failure
                // naming the temp file.
                fileProcessResult = new FileProcessFailure()
                {
                    Target = oldFileName,
                    Exception = ex,
                    Message = ex.Message
                };
            }

            return fileProcessResult;
        }
        #endregion
    }
}
