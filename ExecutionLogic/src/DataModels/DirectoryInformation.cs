/*
 * Holds a snapshot of a folder's path, attributes, timestamps and access control, read from a
 * LongPath FileInfo and a DirectorySecurity that the caller passes in. The second constructor
 * duplicates an existing snapshot. Path is the only property with a public setter, so a duplicate
 * can be pointed at another location while every other value stays as it was read.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using FileInfo = LongPath.FileInfo;

namespace ExecutionLogic.DataModels
{
    /// <summary>
    /// The metadata of a source folder, to be set on its copy at Path.
    /// </summary>
    public class DirectoryInformation
    {
        /// <summary>
        /// Reads each value once, so later changes to the folder on disk do not show up here.
        /// </summary>
        public DirectoryInformation(FileInfo fileInfo, DirectorySecurity security)
        {
            Path = fileInfo.FullName;
            Attributes = fileInfo.Attributes;
            CreationTime = fileInfo.CreationTime;
            CreationTimeUtc = fileInfo.CreationTimeUtc;
            LastAccessTime = fileInfo.LastAccessTime;
            LastAccessTimeUtc = fileInfo.LastAccessTimeUtc;
            LastWriteTime = fileInfo.LastWriteTime;
            LastWriteTimeUtc = fileInfo.LastWriteTimeUtc;
            Security = security;
        }

        public DirectoryInformation(DirectoryInformation other)
        {
            Path = other.Path;
            Attributes = other.Attributes;
            CreationTime = other.CreationTime;
            CreationTimeUtc = other.CreationTimeUtc;
            LastAccessTime = other.LastAccessTime;
            LastAccessTimeUtc = other.LastAccessTimeUtc;
            LastWriteTime = other.LastWriteTime;
            LastWriteTimeUtc = other.LastWriteTimeUtc;
            // Copies the reference, so both instances share one DirectorySecurity object.
            Security = other.Security;
        }

        public string Path { get; set; }
        public FileAttributes Attributes { get; private set; }
        public DateTime CreationTime { get; private set; }
        public DateTime CreationTimeUtc { get; private set; }
        public DateTime LastAccessTime { get; private set; }
        public DateTime LastAccessTimeUtc { get; private set; }
        public DateTime LastWriteTime { get; private set; }
        public DateTime LastWriteTimeUtc { get; private set; }
        public DirectorySecurity Security { get; private set; }
    }
}
