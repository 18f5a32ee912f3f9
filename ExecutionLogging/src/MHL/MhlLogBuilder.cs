/*
 * Writes a Media Hash List XML file (.mhl) that describes a processing report. WriteReport picks
 * an existing directory to write into: the requested folder, else its parent, else its drive root.
 * It then builds a MediaHashList from the report's start and finish times, the machine and user
 * details, and one entry per processed file, and saves it with XmlUtils. A missing directory or an
 * XML error is logged, and the caller sees it as an empty returned file name.
 */
using ExecutionLogging.Interfaces;
using ExecutionLogging.MHL.XmlModel;
using IBusinessLogic.Types;
using Utilities.Formatting;
using Utilities.FileSystem;
using System;
using System.Xml;
using LongPath;

namespace ExecutionLogging.MHL
{
    /// <summary>
    /// Relies on LogBuilderBase for the static m_Logger, VersionInfo and BuildFileName.
    /// </summary>
    internal class MhlLogBuilder : LogBuilderBase
    {
        public MhlLogBuilder(string sourceLabel, string destinationLabel)
            :base(sourceLabel,destinationLabel) {}

        /// <summary>
        /// Returns the bare file name that was written, not its full path, or an empty string.
        /// </summary>
        public override string WriteReport(ProcessReport report, string finaldestinationRootFolder, bool writeToDestinationFolder)
        {
            if (report == null)
            {
                throw new ArgumentNullException("The provided report is null");
            }

            var fileName = string.Empty;

            // When this flag is false nothing is touched on disk and the empty string is returned
            // at once.
            if (writeToDestinationFolder)
            {
                try
                {
                    var destinationDirectoryToWriteChecksumToAndSetAccessControl = SetExistingTargetDirectoryAndSetAccessControl(finaldestinationRootFolder);
                    // The model is built against the requested root, not the fallback directory,
                    // so entry paths stay relative to the requested folder even when the file
                    // lands in its parent or root.
                    var mediaHashList = BuildXmlReport(report, finaldestinationRootFolder);
                    fileName = BuildFileName("Hedge Media Hash List - ", ".mhl");

                    var destinationDirectoryToWriteChecksumTo = destinationDirectoryToWriteChecksumToAndSetAccessControl.FullName;
                    // A path containing a tilde is passed to FileFolderHelper.GetLongPathName
                    // before the file name is joined to it.
                    if (destinationDirectoryToWriteChecksumTo.Contains("~"))
                        destinationDirectoryToWriteChecksumTo = FileFolderHelper.GetLongPathName(destinationDirectoryToWriteChecksumTo);

                    try
                    {
                        // EnsureValidFileName combines the directory with the generated name; only
                        // XmlException is caught here, so other IO errors propagate.
                        XmlUtils.Save<MediaHashList>(mediaHashList, FilenameFormatting.EnsureValidFileName(destinationDirectoryToWriteChecksumTo, fileName));
                    }
                    catch (XmlException e)
                    {
                        m_Logger.Error(string.Format("MHL could not be written: {0}", e.Message));
                        // Clearing the name tells the caller no file exists, even though building
                        // succeeded.
                        fileName = string.Empty;
                    }
                }
                catch (System.IO.DirectoryNotFoundException)
                {
                    m_Logger.Error(string.Format("MHL could not be created because {0} does not exist.", finaldestinationRootFolder));
                }
            }

            // Empty when writing to the destination is disabled, no destination folder could be
            // found or the file could not be saved.
            return fileName;
        }

        /// <summary>
        /// If for any reason the root directory of the destination is missing, the try to use parent.
        /// </summary>
        private static DirectoryInfo SetExistingTargetDirectoryAndSetAccessControl(String finaldestinationRootFolder)
        {
            DirectoryInfo destinationDirectoryToWriteChecksumTo = new DirectoryInfo(finaldestinationRootFolder);

            // The fallback only runs for a missing folder; the error below is logged even when a
            // parent or root is then used.
            if (!Directory.Exists(destinationDirectoryToWriteChecksumTo.FullName))
            {
                var root = destinationDirectoryToWriteChecksumTo.Root.FullName;

                string parent = string.Empty;
                try
                {
                    // For "E:\Shoot\Day1\Card" the candidate is "E:\Shoot\Day1". When the folder is
                    // itself a root, Parent is null, the exception is swallowed and parent stays
                    // empty, so the root branch is used.
                    parent = destinationDirectoryToWriteChecksumTo.Parent.FullName;
                }
                catch
                {

                }

                m_Logger.Error(string.Format("Cannot write Mhl Log, target directory {0} does not exist!", finaldestinationRootFolder));

                if (Directory.Exists(parent))
                {
                    m_Logger.Debug(string.Format("Using existing Parent: {0}", parent));
                    destinationDirectoryToWriteChecksumTo = new DirectoryInfo(parent);
                }
                else if(Directory.Exists(root))
                {
                    m_Logger.Debug(string.Format("Using existing Root: {0}", root));
                    destinationDirectoryToWriteChecksumTo = new DirectoryInfo(root);
                }
                else
                {
                    // Caught by WriteReport, which logs it and returns an empty name.
                    throw new System.IO.DirectoryNotFoundException(string.Format("Target directory {0} does not exist!", finaldestinationRootFolder));
                }
            }

            return destinationDirectoryToWriteChecksumTo;
        }

        private MediaHashList BuildXmlReport(ProcessReport report, string finaldestinationRootFolder)
        {
            var mediaHashList = new MediaHashList();
            mediaHashList.HegdeDetails.RootPath = finaldestinationRootFolder;
            mediaHashList.HegdeDetails.Information = string.Empty;

            mediaHashList.Creator.Name = Environment.UserName;
            mediaHashList.Creator.UserName = Environment.UserName;
            mediaHashList.Creator.HostName = Environment.MachineName;
            mediaHashList.Creator.ApplicationFullVersionName = VersionInfo;
            mediaHashList.Creator.Started = report.Started;
            mediaHashList.Creator.Finished = report.Finished;

            // Visible files are listed first and hidden files after them, in report order.
            foreach (ProcessedFile processedFile in report.Files)
            {
                AddProcessedFileToMediaList(finaldestinationRootFolder, mediaHashList, processedFile);
            }
            foreach (ProcessedFile processedFile in report.HiddenFiles)
            {
                AddProcessedFileToMediaList(finaldestinationRootFolder, mediaHashList, processedFile);
            }
            return mediaHashList;
        }

        private static void AddProcessedFileToMediaList(string finaldestinationRootFolder, MediaHashList mediaList, ProcessedFile processedFile)
        {
            // Every occurrence of the root string is removed, then leading backslashes:
            // "E:\Shoot\Card\A001.mov" with root "E:\Shoot" becomes "Card\A001.mov".
            var fileNameRelativeToTargetRoot = processedFile.FullPathName.Replace(finaldestinationRootFolder, string.Empty).TrimStart('\\');

            var hash = new Hash () { 
                FileIncludingDirectoryPath = fileNameRelativeToTargetRoot,
                Size = processedFile.FileSize,
                LastModificationDate = processedFile.LastModification,
                HashDate = processedFile.ProcessDate
            };

            // At most one of the three hash fields is filled, and it holds CopyHash.
            switch (processedFile.UsedHashType)
            {
                // The entry is still added below with path, size and dates but no hash value.
                case HashTypeEnum.UNKNOWN:
                    m_Logger.Debug("Hash Type is UNKNOWN, skipping writing of Hash to file");
                    break;
                case HashTypeEnum.MD5:
                {
                    hash.Md5Hash = processedFile.CopyHash;
                    break;
                }
                case HashTypeEnum.SHA1:
                {
                    hash.Sha1Hash = processedFile.CopyHash;
                    break;
                }
                case HashTypeEnum.XXH64:
                {
                    hash.Xx64Hash = processedFile.CopyHash;
                    break;
                }
                default:
                    // Not caught anywhere in this class, so one file with an unsupported type
                    // aborts the whole report and escapes WriteReport.
                    throw new NotImplementedException(string.Format("Hash type {0} is not supported", processedFile.UsedHashType));
            }

            mediaList.Hashes.Add(hash);
        }
    }
}
