using IBusinessLogic.Entities.Process;
using LongPath;
using ExecutionLogic.DataModels;
using System.Security.AccessControl;
using Utilities.FileSystem;

namespace ExecutionLogic.Process
{
    public class ProcessFolder : IProcess
    {
        public DirectoryInformation DirectoryInformation;

        public string RelativePath { get; }

        /// <summary>
        /// Relative path to the file for a new copy or repair operation
        /// </summary>
        /// <param name="root">
        /// Used to calculate the relative path
        /// </param>
        /// <param name="folder">
        /// The target file
        /// </param>
        public ProcessFolder(string root, string folder)
        {
            // A FileInfo is built for a folder path too; only FullName and the metadata
            // DirectoryInformation reads are used.
            var fileInfo = folder.Contains("~")
                ? new FileInfo(FileFolderHelper.GetLongPathName(folder))
                : new FileInfo(folder);

            DirectorySecurity security = null;
            try
            {
                security = Directory.GetAccessControl(fileInfo.FullName);
            }
            catch
            {
                // don't care about source meta data
            }

            DirectoryInformation = new DirectoryInformation(fileInfo, security);

            // Both sides lose their trailing backslash, so the root folder itself maps to an empty
            // relative path. Both paths are compared in their long form.
            RelativePath = FileFolderHelper.GetLongPathName(folder).TrimEnd('\\').Replace(FileFolderHelper.GetLongPathName(root).TrimEnd('\\'), string.Empty);
        }
    }
}
