// Stand-in for the long-path file library (not served by a package registry): every call is handed on to System.IO.
using System;
using System.Security.AccessControl;
using IO = System.IO;

namespace LongPath
{
    public static class Path
    {
        public static readonly char DirectorySeparatorChar = IO.Path.DirectorySeparatorChar;

        public static string Combine(string path1, string path2) { return IO.Path.Combine(path1, path2); }
        public static string Combine(string path1, string path2, string path3) { return IO.Path.Combine(path1, path2, path3); }
        public static string GetDirectoryName(string path) { return IO.Path.GetDirectoryName(path); }
        public static string GetExtension(string path) { return IO.Path.GetExtension(path); }
        public static string GetFileName(string path) { return IO.Path.GetFileName(path); }
        public static string GetFileNameWithoutExtension(string path) { return IO.Path.GetFileNameWithoutExtension(path); }
        public static char[] GetInvalidFileNameChars() { return IO.Path.GetInvalidFileNameChars(); }
    }

    public static class Directory
    {
        public static DirectoryInfo CreateDirectory(string path) { IO.Directory.CreateDirectory(path); return new DirectoryInfo(path); }
        public static bool Exists(string path) { return IO.Directory.Exists(path); }
        public static DirectorySecurity GetAccessControl(string path) { return IO.Directory.GetAccessControl(path); }
        public static string GetDirectoryRoot(string path) { return IO.Directory.GetDirectoryRoot(path); }
        public static void SetAccessControl(string path, DirectorySecurity directorySecurity) { IO.Directory.SetAccessControl(path, directorySecurity); }
        public static void SetCreationTime(string path, DateTime creationTime) { IO.Directory.SetCreationTime(path, creationTime); }
        public static void SetCreationTimeUtc(string path, DateTime creationTimeUtc) { IO.Directory.SetCreationTimeUtc(path, creationTimeUtc); }
        public static void SetLastAccessTime(string path, DateTime lastAccessTime) { IO.Directory.SetLastAccessTime(path, lastAccessTime); }
        public static void SetLastAccessTimeUtc(string path, DateTime lastAccessTimeUtc) { IO.Directory.SetLastAccessTimeUtc(path, lastAccessTimeUtc); }
        public static void SetLastWriteTime(string path, DateTime lastWriteTime) { IO.Directory.SetLastWriteTime(path, lastWriteTime); }
        public static void SetLastWriteTimeUtc(string path, DateTime lastWriteTimeUtc) { IO.Directory.SetLastWriteTimeUtc(path, lastWriteTimeUtc); }
    }

    public static class File
    {
        public static void Delete(string path) { IO.File.Delete(path); }
        public static bool Exists(string path) { return IO.File.Exists(path); }
        public static IO.FileAttributes GetAttributes(string path) { return IO.File.GetAttributes(path); }
        public static void Move(string sourceFileName, string destFileName) { IO.File.Move(sourceFileName, destFileName); }
        public static void SetAccessControl(string path, FileSecurity fileSecurity) { IO.File.SetAccessControl(path, fileSecurity); }
        public static void SetAttributes(string path, IO.FileAttributes fileAttributes) { IO.File.SetAttributes(path, fileAttributes); }
        public static void SetCreationTime(string path, DateTime creationTime) { IO.File.SetCreationTime(path, creationTime); }
        public static void SetCreationTimeUtc(string path, DateTime creationTimeUtc) { IO.File.SetCreationTimeUtc(path, creationTimeUtc); }
        public static void SetLastAccessTime(string path, DateTime lastAccessTime) { IO.File.SetLastAccessTime(path, lastAccessTime); }
        public static void SetLastAccessTimeUtc(string path, DateTime lastAccessTimeUtc) { IO.File.SetLastAccessTimeUtc(path, lastAccessTimeUtc); }
        public static void SetLastWriteTime(string path, DateTime lastWriteTime) { IO.File.SetLastWriteTime(path, lastWriteTime); }
        public static void SetLastWriteTimeUtc(string path, DateTime lastWriteTimeUtc) { IO.File.SetLastWriteTimeUtc(path, lastWriteTimeUtc); }
    }

    public class FileInfo
    {
        private readonly IO.FileInfo m_Info;

        public FileInfo(string fileName) { m_Info = new IO.FileInfo(fileName); }

        public string FullName { get { return m_Info.FullName; } }
        public string Name { get { return m_Info.Name; } }
        public string Extension { get { return m_Info.Extension; } }
        public long Length { get { return m_Info.Length; } }
        public IO.FileAttributes Attributes { get { return m_Info.Attributes; } }
        public DateTime CreationTime { get { return m_Info.CreationTime; } }
        public DateTime CreationTimeUtc { get { return m_Info.CreationTimeUtc; } }
        public DateTime LastAccessTime { get { return m_Info.LastAccessTime; } }
        public DateTime LastAccessTimeUtc { get { return m_Info.LastAccessTimeUtc; } }
        public DateTime LastWriteTime { get { return m_Info.LastWriteTime; } }
        public DateTime LastWriteTimeUtc { get { return m_Info.LastWriteTimeUtc; } }

        public FileInfo CopyTo(string destFileName) { m_Info.CopyTo(destFileName); return new FileInfo(destFileName); }
        public FileSecurity GetAccessControl(AccessControlSections includeSections) { return m_Info.GetAccessControl(includeSections); }
    }

    public class DirectoryInfo
    {
        private readonly IO.DirectoryInfo m_Info;

        public DirectoryInfo(string path) { m_Info = new IO.DirectoryInfo(path); }

        public string FullName { get { return m_Info.FullName; } }
        public string Name { get { return m_Info.Name; } }
        public DirectoryInfo Parent { get { return m_Info.Parent == null ? null : new DirectoryInfo(m_Info.Parent.FullName); } }
        public DirectoryInfo Root { get { return new DirectoryInfo(m_Info.Root.FullName); } }
    }
}
