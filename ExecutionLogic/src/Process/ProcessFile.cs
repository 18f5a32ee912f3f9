using IBusinessLogic.Entities.Process;
using LongPath;
using System.Linq;
using System.Security.AccessControl;
using Utilities.FileSystem;
using System;

namespace ExecutionLogic.Process
{
    public class ProcessFile : IProcess
    {
        public DataModels.FileInformation FileInformation { get; private set; }

        public string RelativePath { get; }
        public string FileName { get; }

        /// <summary>
        /// Relative path to the file
        /// </summary>
        /// <param name="root">
        /// Used to calculate the relative path
        /// </param>
        /// <param name="file">
        /// The target file
        /// </param>
        public ProcessFile(string root, string file)
        {
            // Paths containing "~" may be 8.3 short names; they are expanded so FileInfo and later
            // names refer to the full path.
            var fileInfo = file.Contains("~")
                ? new FileInfo(FileFolderHelper.GetLongPathName(file))
                : new FileInfo(file);

            FileSecurity security = null;
            try
            {
                // ACL reading may fail, for example from lack of rights; security then stays null
                // and FileInformation must accept that.
                security = fileInfo.GetAccessControl(AccessControlSections.Access);
            }
            catch
            {
                // don't care about source meta data
            }

            FileInformation = new DataModels.FileInformation(fileInfo, security);

            // Replace removes every occurrence of the root, not only a leading one. Only a
            // trailing backslash is trimmed from root, so the result keeps its leading separator,
            // e.g. "\sub\a.txt". Both paths are compared in their long form.
            RelativePath = FileFolderHelper.GetLongPathName(file).Replace(FileFolderHelper.GetLongPathName(root).TrimEnd('\\'), string.Empty);
            FileName = FileInformation.FileName;
        }
    }
}
