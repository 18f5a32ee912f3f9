using System.IO;

namespace Utilities.FileSystem
{
    /// <summary>
    /// Opens the file streams of the copy and verification processors with the requested IO options.
    /// </summary>
    public static class StreamHelper
    {
        /// <summary>
        /// Unbuffered IO (FILE_FLAG_NO_BUFFERING).
        /// </summary>
        private const FileOptions NoBuffering = (FileOptions)0x20000000;

        public static FileStream GetInputStream(string path, bool sourceIsWriteProtected, bool sequentialScan, bool useAsyncIO, bool useCache, int bufferSize)
        {
            var share = sourceIsWriteProtected ? FileShare.Read : FileShare.ReadWrite;
            var options = GetOptions(useAsyncIO, useCache) | (sequentialScan ? FileOptions.SequentialScan : FileOptions.None);
            return new FileStream(path, FileMode.Open, FileAccess.Read, share, bufferSize, options);
        }

        /// <summary>
        /// readWrite opens the stream readable too, for write hashing that reads back what was written;
        /// openExisting opens the file that is there instead of creating it anew.
        /// </summary>
        public static FileStream GetOutputStream(string path, bool useAsyncIO, bool useCache, bool flushImmediately, int bufferSize, bool readWrite, bool openExisting)
        {
            var options = GetOptions(useAsyncIO, useCache) | (flushImmediately ? FileOptions.WriteThrough : FileOptions.None);
            return new FileStream(path, openExisting ? FileMode.Open : FileMode.Create, readWrite ? FileAccess.ReadWrite : FileAccess.Write, FileShare.Read, bufferSize, options);
        }

        private static FileOptions GetOptions(bool useAsyncIO, bool useCache)
        {
            return (useAsyncIO ? FileOptions.Asynchronous : FileOptions.None) | (useCache ? FileOptions.None : FileOptions.WriteThrough | NoBuffering);
        }
    }
}
