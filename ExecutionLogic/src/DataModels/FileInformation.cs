/*
 * Captures a file's names, size, attributes, local and UTC timestamps, and a FileSecurity supplied
 * by the caller as one record; every property has a private setter and is filled only in the
 * constructor.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using FileInfo = LongPath.FileInfo;

namespace ExecutionLogic.DataModels
{
    /// <summary>
    /// The metadata of a source file, read once when it is queued.
    /// </summary>
    public class FileInformation
    {
        public FileInformation(FileInfo fileInfo, FileSecurity security)
        {
            FullName = fileInfo.FullName;
            FileName = fileInfo.Name;
            Extension = fileInfo.Extension;
            // Length in bytes at the moment of construction; if the file grows or shrinks
            // afterwards, Size keeps the old value.
            Size = fileInfo.Length;
            Attributes = fileInfo.Attributes;
            CreationTime = fileInfo.CreationTime;
            CreationTimeUtc = fileInfo.CreationTimeUtc;
            LastAccessTime = fileInfo.LastAccessTime;
            LastAccessTimeUtc = fileInfo.LastAccessTimeUtc;
            LastWriteTime = fileInfo.LastWriteTime;
            LastWriteTimeUtc = fileInfo.LastWriteTimeUtc;
            Security = security;
        }

        public string FullName { get; private set; }
        public string FileName { get; private set; }
        public string Extension { get; private set; }
        public long Size { get; private set; }
        public FileAttributes Attributes { get; private set; }
        /// <summary>
        /// Tests one bit of the attribute mask. For ReadOnly | Hidden, the AND leaves Hidden, so
        /// this is true; for ReadOnly alone it is false.
        /// </summary>
        public bool Hidden => (Attributes & FileAttributes.Hidden) == FileAttributes.Hidden;
        public DateTime CreationTime { get; private set; }
        public DateTime CreationTimeUtc { get; private set; }
        public DateTime LastAccessTime { get; private set; }
        public DateTime LastAccessTimeUtc { get; private set; }
        public DateTime LastWriteTime { get; private set; }
        public DateTime LastWriteTimeUtc { get; private set; }
        public FileSecurity Security { get; private set; }
    }
}
