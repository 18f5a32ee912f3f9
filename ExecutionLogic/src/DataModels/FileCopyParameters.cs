/*
 * Carries a fixed set of options for one copy: asynchronous IO and caching for reads and writes,
 * whether the target size is set before copying and whether writes are flushed at once, the buffer
 * size, read-side and write-side hashing with their HashTypeEnum, and whether files and their
 * attributes are written. All values are set once in the constructor and exposed read-only.
 */
using IBusinessLogic.Types;

namespace ExecutionLogic.DataModels
{
    /// <summary>
    /// The IO and hashing options of one copy, read from the settings when it starts.
    /// </summary>
    public class FileCopyParameters
    {
        /// <summary>
        /// Each of the twelve properties is filled from a parameter here, and their setters are
        /// private, so an instance cannot change after construction.
        /// </summary>
        public FileCopyParameters(long producerConsumerThreshold, bool useAsyncMethods, bool useAsyncIORead, bool useAsyncIOWrite, bool useReadCache, bool useWriteCache, bool setFileSizeBeforeCopy, bool flushImmediately, int bufferSize, bool useReadHashing, bool useWriteHashing, HashTypeEnum hashType, bool writeFiles, bool writeFileAttributes)
        {
            UseAsyncIORead = useAsyncIORead;
            UseAsyncIOWrite = useAsyncIOWrite;
            UseReadCache = useReadCache;
            UseWriteCache = useWriteCache;
            SetFileSizeBeforeCopy = setFileSizeBeforeCopy;
            FlushImmediately = flushImmediately;
            BufferSize = bufferSize;
            UseReadHashing = useReadHashing;
            UseWriteHashing = useWriteHashing;
            HashType = hashType;
            WriteFiles = writeFiles;
            WriteFileAttributes = writeFileAttributes;
        }

        public bool UseAsyncIORead { get; private set; }
        public bool UseAsyncIOWrite { get; private set; }
        public bool UseReadCache { get; private set; }
        public bool UseWriteCache { get; private set; }
        public bool SetFileSizeBeforeCopy { get; private set; }
        public bool FlushImmediately { get; private set; }
        public int BufferSize { get; private set; }
        public bool UseReadHashing { get; private set; }
        public bool UseWriteHashing { get; private set; }
        public HashTypeEnum HashType { get; private set; }
        public bool WriteFiles { get; private set; }
        public bool WriteFileAttributes { get; private set; }
    }
}
