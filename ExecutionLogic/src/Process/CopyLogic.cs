/*
 * Turns a copy source into an ordered queue of folders and files to process, builds the
 * destination root folder name, copies timestamps, attributes and access control onto created
 * items, and folds per-destination thread results into copy results. BuildFileAndFolderQueue walks
 * the source through IndexFolders, filtering each path with PassesBlackListFilter and summing file
 * sizes into one shared ProcessQueueWithSize. GetCurrentFileCopyParameters snapshots IO and
 * hashing settings into a FileCopyParameters, whose hashing flags later decide how
 * ProcessIThreadProcessResult reads its result array. Read and write failures are mapped to
 * reasons by GetFailureReasonByException.
 */
using IBusinessLogic.Entities.BlackList;
using IBusinessLogic.Entities.Drive;
using IBusinessLogic.Entities.Process;
using IBusinessLogic.Entities.WorkFlow;
using IBusinessLogic.Types;
using Utilities.FileSystem;
using Utilities.Formatting;
using ExecutionLogic.DataModels;
using HedgeSettings;
using log4net;
using LongPath;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using File = LongPath.File;
using Path = LongPath.Path;
using Directory = LongPath.Directory;

namespace ExecutionLogic.Process
{
    /// <summary>
    /// Holds no instance state; apart from the logger, every method works only on its arguments,
    /// the file system and the global SettingProvider.
    /// </summary>
    public static class CopyLogic
    {
        #region Private Members
        /// <summary>
        /// One logger for the class, named after CopyLogic through reflection on this static
        /// initializer's declaring type.
        /// </summary>
        private static readonly ILog m_Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        #endregion Private Members

        #region Public Methods

        /// <summary>
        /// Returns the queue for one source, or null when indexing is canceled or throws, so
        /// callers have to handle a null result. A directory source is indexed recursively; a
        /// single file source yields at most one folder entry and one file entry.
        /// </summary>
        public static async Task<ProcessQueueWithSize> BuildFileAndFolderQueue(SourceDrive source, WorkFlowCopy workFlow, CancellationToken token)
        {
            string sourcePath = source.Path;
            // Settings are read once for the whole source and handed down through the recursion
            // instead of being read per file.
            FileCopyParameters fileCopyParameters = GetCurrentFileCopyParameters(workFlow);

            try
            {
                // Testing the Directory flag with a bitwise AND works whatever other attributes,
                // such as hidden or read-only, are also set on the path.
                if ((File.GetAttributes(source.Path) & FileAttributes.Directory) == FileAttributes.Directory)
                {
                    // Root and current directory both start as the source path; the root stays
                    // fixed through the recursion and is given to every ProcessFolder and
                    // ProcessFile.
                    return await IndexFolders(sourcePath, sourcePath, workFlow, fileCopyParameters, source.Drive.WriteProtected, token);
                }

                // A blacklisted single file leaves this queue empty with a total size of 0, which
                // is distinct from the null returned on errors.
                ProcessQueueWithSize queueWithSize = new ProcessQueueWithSize();

                if (sourcePath.PassesBlackListFilter(workFlow.BlackListFilter))
                {
                    // The file's parent folder serves as the root passed to ProcessFile.
                    ProcessFile processFile = new ProcessFile(Path.GetDirectoryName(sourcePath), sourcePath);

                    // The size comes from the FileInformation built by the ProcessFile
                    // constructor, so the total counts only files that were actually queued.
                    queueWithSize.TotalSizeToProcess += processFile.FileInformation.Size;

                    // With a disk label on the source drive, the parent folder is queued ahead of
                    // the file so a folder entry precedes it; without a label only the file is
                    // queued.
                    if (!string.IsNullOrEmpty(source.Drive.DiskLabel))
                    {
                        // Root and directory are the same path, matching how IndexFolders queues
                        // the top folder of a directory source.
                        ProcessFolder processFolder = new ProcessFolder(Path.GetDirectoryName(sourcePath), Path.GetDirectoryName(sourcePath));
                        queueWithSize.ProcessQueue.Enqueue(processFolder);
                    }

                    queueWithSize.ProcessQueue.Enqueue(processFile);
                }
                else
                {
                    m_Logger.Debug($"Ignoring file: '{sourcePath}' from BlackList");
                }

                return queueWithSize;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is logged at Info and reported like any other failure, as a null
                // queue; IndexFolders rethrows cancellation so it ends up here.
                m_Logger.Info($"User canceled Indexing of {source.Path}");
                return null;
            }
            catch (Exception)
            {
                // Only the source path is logged, not the exception itself.
                m_Logger.Info($"Exception during Indexing of {source.Path}");
                return null;
            }
        }

        /// <summary>
        /// Takes every IO and hashing value fresh from SettingProvider on each call, so a setting
        /// changed between calls shows up in the next FileCopyParameters; only the hash type comes
        /// from the workflow.
        /// </summary>
        public static FileCopyParameters GetCurrentFileCopyParameters(IWorkFlow workflow)
        {
            long producerConsumerThreshold = SettingProvider.Instance.GetSetting("IOParameters").GetValue<long>("ProducerConsumerThreshold");
            bool asyncMethods = SettingProvider.Instance.GetSetting("IOParameters").GetValue<bool>("AsyncMethods");
            bool asyncIORead = SettingProvider.Instance.GetSetting("IOParameters").GetValue<bool>("AsyncIORead");
            bool asyncIOWrite = SettingProvider.Instance.GetSetting("IOParameters").GetValue<bool>("AsyncIOWrite");
            bool readCache = SettingProvider.Instance.GetSetting("IOParameters").GetValue<bool>("ReadCache");
            bool writeCache = SettingProvider.Instance.GetSetting("IOParameters").GetValue<bool>("WriteCache");
            bool setLength = SettingProvider.Instance.GetSetting("IOParameters").GetValue<bool>("FileLength");
            bool flushImmediately = SettingProvider.Instance.GetSetting("IOParameters").GetValue<bool>("FlushImmediately");
            int bufferSize = SettingProvider.Instance.GetSetting("IOParameters").GetValue<int>("BufferSize");
            // ReadHashing and WriteHashing decide the slot layout of the arrays that
            // ProcessIThreadProcessResult decodes, so both places depend on these flags agreeing.
            bool readHashing = SettingProvider.Instance.GetSetting("Hashing").GetValue<bool>("ReadHashing");
            // Write hashing reads back what was written, so it is off when files are not written.
            bool writeHashing = SettingProvider.Instance.GetSetting("Hashing").GetValue<bool>("WriteHashing") && SettingProvider.Instance.WriteFiles;
            HashTypeEnum hashType = workflow.HashType;
            // Arguments are matched to the FileCopyParameters constructor by position; many
            // adjacent ones are bools, so swapping two would still compile. WriteFiles is passed
            // on directly as well as gating write hashing above.
            return new FileCopyParameters(producerConsumerThreshold, asyncMethods, asyncIORead, asyncIOWrite, readCache, writeCache, setLength, flushImmediately, bufferSize, readHashing, writeHashing, hashType, SettingProvider.Instance.WriteFiles, SettingProvider.Instance.WriteFileAttributes);
        }

        /// <summary>
        /// Creates the folder, then stamps it with the source folder's times, attributes and access
        /// control; any failure, including from the timestamp setters, is logged with its stack
        /// trace and rethrown to the caller.
        /// </summary>
        public static void CreateDirectory(DirectoryInformation directoryInformation)
        {
            try
            {
                Directory.CreateDirectory(directoryInformation.Path);
                SetDirectoryAttributes(directoryInformation);
            }
            catch (Exception exception)
            {
                m_Logger.Error($"Exception occurred in CreateDirectory, Message: {exception.Message}, StackTrace: {exception.StackTrace}");
                throw;
            }
        }

        /// <summary>
        /// Timestamp failures propagate to the caller, while attribute and access-control failures
        /// are swallowed, so a folder can end up with the source times but its existing attributes
        /// or permissions.
        /// </summary>
        public static void SetDirectoryAttributes(DirectoryInformation directoryInformation)
        {
            // Each local setter is followed by its UTC counterpart for the same timestamp; the UTC
            // call runs last, so its value is the one left on disk if the two disagree.
            Directory.SetCreationTime(directoryInformation.Path, directoryInformation.CreationTime);
            Directory.SetCreationTimeUtc(directoryInformation.Path, directoryInformation.CreationTimeUtc);
            Directory.SetLastAccessTime(directoryInformation.Path, directoryInformation.LastAccessTime);
            Directory.SetLastAccessTimeUtc(directoryInformation.Path, directoryInformation.LastAccessTimeUtc);
            Directory.SetLastWriteTime(directoryInformation.Path, directoryInformation.LastWriteTime);
            Directory.SetLastWriteTimeUtc(directoryInformation.Path, directoryInformation.LastWriteTimeUtc);

            try
            {
                // Any error here is ignored and the folder keeps its current attributes.
                File.SetAttributes(directoryInformation.Path, directoryInformation.Attributes);
            }
            catch
            {
            }

            // Security is optional; when it is null the folder keeps whatever access control it
            // already has.
            if (directoryInformation.Security != null)
            {
                try
                {
                    Directory.SetAccessControl(directoryInformation.Path, directoryInformation.Security);

                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Same sequence as SetDirectoryAttributes, applied to the file at the given path with
        /// values from FileInformation: timestamp errors propagate, attribute and access-control
        /// errors are ignored.
        /// </summary>
        public static void SetFileAttributes(string file, FileInformation fileInformation)
        {
            File.SetCreationTime(file, fileInformation.CreationTime);
            File.SetCreationTimeUtc(file, fileInformation.CreationTimeUtc);
            File.SetLastAccessTime(file, fileInformation.LastAccessTime);
            File.SetLastAccessTimeUtc(file, fileInformation.LastAccessTimeUtc);
            File.SetLastWriteTime(file, fileInformation.LastWriteTime);
            File.SetLastWriteTimeUtc(file, fileInformation.LastWriteTimeUtc);
            try
            {
                File.SetAttributes(file, fileInformation.Attributes);
            }
            catch
            {
            }

            if (fileInformation.Security != null)
            {
                try
                {
                    File.SetAccessControl(file, fileInformation.Security);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Builds the destination root for one source: the destination path without trailing
        /// separators, optionally with a disk label or source folder name appended, and optionally
        /// made unique with a ' (n)' suffix. Example: destination 'D:\Backup\', label 'USB', all
        /// flags set, empty FolderStructure and an existing 'D:\Backup\USB' give 'D:\Backup\USB
        /// (2)'.
        /// </summary>
        public static string GetDestinationRootFolder(SourceDrive source, DestinationDrive destination, WorkFlowCopy workFlow, bool createFolder, bool incrementOnExisting)
        {
            string destinationWithoutLastSlash = destination.Path;

            // A "~" suggests a short 8.3 path. Expanding it keeps the comparison with the
            // destination below and the folder names in full long form.
            if (destinationWithoutLastSlash.Contains("~"))
            {
                destinationWithoutLastSlash = FileFolderHelper.GetLongPathName(destinationWithoutLastSlash);
            }
            // Kept as the destination before any folder is appended, so the check further down can
            // tell whether anything was appended.
            string expandedDestination = destinationWithoutLastSlash;

            // Forbidden folder characters in the calculated label are replaced so the label can be
            // used as a folder name.
            string diskLabelOrDirectory = CharacterFormatting.ReplaceForbiddenFolderCharacters(source.CalculatedLabel);

            string sourcePath = source.Path;

            // Strips every trailing backslash, so 'D:\Backup\\' becomes 'D:\Backup' and 'D:\'
            // becomes 'D:'.
            while (destinationWithoutLastSlash.EndsWith("\\"))
            {
                destinationWithoutLastSlash = destinationWithoutLastSlash.Remove(destinationWithoutLastSlash.Length - 1, 1);
            }

            if (workFlow.CreateDiskLabelFolder)
            {
                // A non-root source folder without a disk label gets its own folder name appended,
                // except in a directory collection, where nothing is appended.
                if (!source.IsRoot && string.IsNullOrEmpty(source.Drive.DiskLabel)) //Folder
                {
                    if (source.Drive.DriveCollectionType != DriveCollectionType.DirectoryCollection)
                    {
                        destinationWithoutLastSlash = $"{destinationWithoutLastSlash}\\{Path.GetFileName(sourcePath)}";
                    }
                }
                else if (!string.IsNullOrEmpty(diskLabelOrDirectory))//Mapped Drive or CD
                {
                    // Root sources and labelled drives get the sanitized calculated label as a
                    // subfolder.
                    destinationWithoutLastSlash = $"{destinationWithoutLastSlash}\\{diskLabelOrDirectory}";
                }
                else
                {
                    // Reached for a root or labelled source whose calculated label is empty after
                    // sanitizing, since no folder name could be appended.
                    throw new InvalidEnumArgumentException("DiskLabel is empty while option CreateDiskLabel is enabled");
                }
            }

            // A bare drive such as 'D:' can only remain when nothing was appended to a root
            // destination; it gets its separator back and skips the increment logic.
            if (destinationWithoutLastSlash.Length == 2)
            {
                //Destination is drive root, end with '\'
                return $"{destinationWithoutLastSlash}\\";
            }

            // Nothing was appended, so the result is the chosen destination itself; it is returned
            // as is, never with a ' (n)' suffix or FolderStructure subfolders.
            if (destinationWithoutLastSlash == expandedDestination.TrimEnd('\\'))
            {
                return destinationWithoutLastSlash;
            }

            // The appended name gets a numbered suffix only when the caller asks both to create
            // the folder and to avoid existing ones.
            if (createFolder && incrementOnExisting)
            {
                return GetNonDuplicateFolderName(workFlow, destinationWithoutLastSlash);
            }

            return destinationWithoutLastSlash;
        }

        /// <summary>
        /// Appends ' (2)', ' (3)' and so on until the path names no existing directory, then
        /// appends each FolderStructure entry as a nested subfolder.
        /// </summary>
        private static string GetNonDuplicateFolderName(WorkFlowCopy workFlow, string destinationPath)
        {
            //Check if drive root, otherwise check if folder increment needs to be applied
            if (Directory.GetDirectoryRoot(destinationPath) != $"{destinationPath}\\")
            {
                // Trace: 'E:\Out\USB' exists, so the suffix becomes ' (2)' and increment 3;
                // 'E:\Out\USB (2)' exists, so ' (3)' and increment 4; 'E:\Out\USB (3)' is free and
                // is used. The bare name is tried first, so an unused name gets no suffix.
                int increment = 2;
                string incrementString = string.Empty;
                while (Directory.Exists($"{destinationPath}{incrementString}"))
                {
                    incrementString = $" ({increment++})";
                }
                destinationPath += $"{incrementString}";
            }

            //Folder structure means that copied folders contents need to be put in a subfolder structure
            if (workFlow.FolderStructure.Count > 0)
            {
                // Entries are added in list order, each one level deeper: FolderStructure
                // ['A','B'] turns 'E:\Out\USB (2)' into 'E:\Out\USB (2)\A\B'. The uniqueness check
                // above covers only the path before these subfolders.
                foreach (var item in workFlow.FolderStructure)
                {
                    destinationPath += $"\\{item}";
                }
            }

            return destinationPath;
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Depth-first walk that appends to one shared queue: each folder's entry, then its files,
        /// then entries for unreadable items, then each subfolder's subtree in turn, then entries
        /// for unreadable subfolders. A folder's entry therefore always precedes every entry
        /// beneath it. Cancellation is rethrown at every level; other errors are logged and the
        /// walk continues.
        /// </summary>
        private static async Task<ProcessQueueWithSize> IndexFolders(string rootDirectory, string directory, WorkFlowCopy workFlow, FileCopyParameters fileCopyParameters, bool sourceIsWriteProtected, CancellationToken token, ProcessQueueWithSize queueWithSize = null)
        {
            // Checked once on entry to each folder, so cancellation takes effect between folders,
            // not between the files of one folder.
            token.ThrowIfCancellationRequested();

            // Only the top call creates the accumulator; recursive calls pass it down so every
            // level adds to the same queue and the same total.
            if (queueWithSize == null)
            {
                queueWithSize = new ProcessQueueWithSize();
            }

            try
            {
                // A blacklisted folder is skipped with its whole subtree, since neither its files
                // nor its subfolders get listed.
                if (directory.PassesBlackListFilter(workFlow.BlackListFilter))
                {
                    queueWithSize.ProcessQueue.Enqueue(new ProcessFolder(rootDirectory, directory));

                    try
                    {
                        string[] inaccessibleDirectories = null;
                        // Null until the helper sets it through the ref argument; the check below
                        // handles it staying null or coming back empty.
                        var files = FileFolderHelper.GetFilesFromDirectory(directory, ref inaccessibleDirectories, null);
                        foreach (string file in files)
                        {
                            // Only files that pass the blacklist are queued and added to
                            // TotalSizeToProcess.
                            if (file.PassesBlackListFilter(workFlow.BlackListFilter))
                            {

                                ProcessFile processFile = new ProcessFile(rootDirectory, file);
                                queueWithSize.TotalSizeToProcess += processFile.FileInformation.Size;
                                queueWithSize.ProcessQueue.Enqueue(processFile);
                            }
                            else
                            {
                                m_Logger.Debug($"Ignoring file: '{file}' from BlackList");
                            }
                        }

                        if (inaccessibleDirectories != null && inaccessibleDirectories.Length != 0)
                        {
                            // These paths are queued as ProcessInvalidFile entries, after the
                            // readable files of the same folder.
                            foreach (string invalidFile in inaccessibleDirectories)
                            {
                                queueWithSize.ProcessQueue.Enqueue(new ProcessInvalidFile(invalidFile));
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation escapes this local catch so the general Exception handler
                        // below cannot absorb it.
                        throw;
                    }
                    catch (Exception)
                    {
                        // A listing failure drops this folder's files but still lets its
                        // subfolders be indexed in the next block.
                        m_Logger.Info($"Exception on getting files in {directory}");
                    }

                    try
                    {
                        string[] inaccessibleFolders = null;
                        string[] subDirectories = FileFolderHelper.GetDirectoriesFromDirectory(directory, ref inaccessibleFolders);
                        foreach (string subDirectory in subDirectories)
                        {
                            // Awaited one at a time, so subfolders are indexed sequentially in the
                            // order the helper returns them, each subtree complete before the next
                            // starts.
                            await IndexFolders(rootDirectory, subDirectory, workFlow, fileCopyParameters, sourceIsWriteProtected, token, queueWithSize);
                        }

                        if (inaccessibleFolders != null && inaccessibleFolders.Length != 0)
                        {
                            foreach (string invalidFolder in inaccessibleFolders)
                            {
                                // Unreadable subfolders are queued after the subtrees of all
                                // readable subfolders.
                                queueWithSize.ProcessQueue.Enqueue(new ProcessInvalidFolder(invalidFolder));
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception)
                    {
                        m_Logger.Info($"Exception on getting folders in {directory}");
                    }
                }
                else
                {
                    m_Logger.Debug($"Ignoring folder: '{directory}' from BlackList");
                }
            }
            catch (OperationCanceledException)
            {
                // Rethrown up to BuildFileAndFolderQueue, which turns it into a null result.
                throw;
            }
            catch (Exception)
            {
                // The walk still returns the shared queue with whatever was added before the
                // error.
                m_Logger.Info($"Exception during Indexing of {directory}");
            }

            return queueWithSize;
        }

        /// <summary>
        /// Returns true when no filter matches the path and stops at the first match; an empty
        /// filter list passes everything. Both kinds ignore case: IgnoreName 'temp' rejects
        /// 'C:\Temp\a.txt' and also 'C:\docs\contemporary.doc' because it tests substrings, and
        /// WildCard '.tmp' rejects 'a.TMP' because it tests only the end of the path, with no
        /// wildcard characters interpreted.
        /// </summary>
        public static bool PassesBlackListFilter(this string file, IReadOnlyList<IBlackList> filters)
        {
            if (string.IsNullOrWhiteSpace(file))
            {
                throw new ArgumentException("The provided file is null or empty");
            }

            if (filters == null)
            {
                throw new ArgumentNullException("The provided filter list is null");
            }

            bool returnValue = true;

            foreach (IBlackList blf in filters)
            {
                // Each filter overwrites returnValue; because the loop exits as soon as it turns
                // false, the final value is true only if every filter passed.
                if (blf is IgnoreName)
                {
                    returnValue = !file.ToUpperInvariant().Contains(blf.BlacklistValue.ToUpperInvariant());
                }
                else if (blf is WildCard)
                {
                    returnValue = !file.EndsWith(blf.BlacklistValue, StringComparison.InvariantCultureIgnoreCase);
                }
                else
                {
                    // An IBlackList type other than these two aborts the check with
                    // NotSupportedException instead of passing or rejecting the path.
                    m_Logger.Error($"Blacklist Type: {blf.ToString()} is not implemented");
                    throw new NotSupportedException($"Blacklist Type: {blf.ToString()} is not supported");
                }

                if (!returnValue)
                {
                    m_Logger.Debug("One of the IBlackList was failed returning false");
                    break;
                }

            }
            return returnValue;
        }

        /// <summary>
        /// Turns one item's array of thread results into one result per destination. Slot 0 is the
        /// source read, slot 1 the source hash when read hashing is on, then each destination's
        /// write result, followed by its write hash when write hashing is on. With N destinations:
        /// no hashing uses slots 1..N, read hashing only 2..N+1, write hashing only 1,3,..,2N-1,
        /// both 2,4,..,2N.
        /// </summary>
        public static IProcessResult[] ProcessIThreadProcessResult(IThreadProcessResult[] processWithResults, FileCopyParameters fileCopyParameters)
        {
            int start = fileCopyParameters.UseReadHashing ? 2 : 1;
            int end = processWithResults.Length - (fileCopyParameters.UseWriteHashing ? 2 : 1);
            int step = fileCopyParameters.UseWriteHashing ? 2 : 1;

            // Example: both hashes and 3 destinations give an array length of 8, start 2, step 2
            // and end 6, so (8 - 2) / 2 = 3 results from slots 2, 4 and 6.
            int lengthOfResultArray = (processWithResults.Length - start) / step;

            IProcessResult[] processResults = new IProcessResult[lengthOfResultArray];

            // Out-targets shared by every GetFailureReasonByException call below; C# evaluates
            // arguments left to right, so the message and errorNumber arguments are read after
            // that call in the same argument list has set them.
            string message = string.Empty;
            int errorNumber = -1;

            if (processWithResults[0] is FileProcessResult)
            {
                // A failed source read makes every destination a failure with the same reason,
                // derived with onSource true, and with the byte count from the read.
                if (processWithResults[0] is FileProcessFailure) //Read of source failed
                {
                    FileProcessFailure fileProcessFailure = processWithResults[0] as FileProcessFailure;

                    int resultIndex = 0;
                    for (int index = start; index <= end; index += step)
                    {
                        FileProcessResult fileProcessResult = processWithResults[index] as FileProcessResult;
                        // A slot that is null or not a FileProcessResult leaves its entry null,
                        // but resultIndex still advances so entries stay aligned with
                        // destinations.
                        if (fileProcessResult != null)
                        {
                            processResults[resultIndex] = new CopyFileResultFailure(fileProcessFailure.Target,
                                                                                    fileProcessResult.Target,
                                                                                    fileProcessFailure.BytesProcessed,
                                                                                    fileProcessFailure.Hidden,
                                                                                    fileProcessFailure.LastWriteTime,
                                                                                    fileProcessFailure.Extension,
                                                                                    GetFailureReasonByException(fileProcessFailure.Exception, true, out message, out errorNumber),
                                                                                    fileCopyParameters.HashType,
                                                                                    true,
                                                                                    message,
                                                                                    errorNumber);
                        }

                        resultIndex++;
                    }
                }
                else
                {
                    // Source read succeeded; each destination is judged in order: write failure,
                    // skipped, byte count mismatch, hash comparison when both hash kinds are on,
                    // otherwise success.
                    FileProcessSucces fileProcessStarted = processWithResults[0] as FileProcessSucces;

                    int resultIndex = 0;
                    for (int index = start; index <= end; index += step)
                    {
                        if (processWithResults[index] != null) //Slot is present if not Hashing
                        {
                            if (processWithResults[index] is FileProcessFailure) //Write has failed unknown cause
                            {
                                FileProcessFailure fileProcessFailure = processWithResults[index] as FileProcessFailure;
                                // Write failure reasons are derived with onSource false, so a
                                // missing file maps to DEVICENOTREADY rather than FILENOTFOUND.
                                processResults[resultIndex] = new CopyFileResultFailure(fileProcessStarted.Target,
                                                                                        fileProcessFailure.Target,
                                                                                        fileProcessStarted.BytesProcessed,
                                                                                        fileProcessStarted.Hidden,
                                                                                        fileProcessStarted.LastWriteTime,
                                                                                        fileProcessStarted.Extension,
                                                                                        GetFailureReasonByException(fileProcessFailure.Exception, false, out message, out errorNumber),
                                                                                        fileCopyParameters.HashType,
                                                                                        false,
                                                                                        message,
                                                                                        errorNumber);
                            }
                            else
                            {
                                FileProcessSucces fileProcessSucces = processWithResults[index] as FileProcessSucces;

                                if (fileProcessSucces.Skipped)
                                {
                                    // A skipped write reports the destination's byte count, not
                                    // the source's.
                                    processResults[resultIndex] = new CopyFileResultSkipped(fileProcessStarted.Target,
                                                                                            fileProcessSucces.Target,
                                                                                            fileProcessSucces.BytesProcessed,
                                                                                            fileProcessStarted.Hidden,
                                                                                            fileProcessStarted.LastWriteTime,
                                                                                            fileProcessStarted.Extension,
                                                                            fileCopyParameters.HashType);
                                }
                                else if (fileProcessStarted.BytesProcessed != fileProcessSucces.BytesProcessed) //Bytes read and written are not equal
                                {
                                    // Reports the smaller count as bytes processed: 1000 read and
                                    // 600 written gives 600.
                                    processResults[resultIndex] = new CopyFileResultFailure(fileProcessStarted.Target,
                                                                                            fileProcessSucces.Target,
                                                                                            Math.Min(fileProcessStarted.BytesProcessed, fileProcessSucces.BytesProcessed),
                                                                                            fileProcessStarted.Hidden,
                                                                                            fileProcessStarted.LastWriteTime,
                                                                                            fileProcessStarted.Extension,
                                                                                            CopyFileFailureReason.OTHER,
                                                                                            fileCopyParameters.HashType,
                                                                                            false,
                                                                                            $"Bytes read and written not equal",
                                                                                            -1);
                                }
                                else if (fileCopyParameters.UseReadHashing && fileCopyParameters.UseWriteHashing)
                                {
                                    // Hashes are compared only when both read and write hashing
                                    // are on; with just one of them the final else below reports
                                    // success without any comparison. A comparison needs both
                                    // slots to be HashProcessSucces.
                                    if (processWithResults[1] is HashProcessSucces && processWithResults[index + 1] is HashProcessSucces)
                                    {
                                        string hashSource = (processWithResults[1] as HashProcessSucces).Hash;
                                        string hashTarget = (processWithResults[index + 1] as HashProcessSucces).Hash;

                                        // Ordinal string equality, so hash strings that differ
                                        // only in letter case count as a mismatch.
                                        if (hashSource == hashTarget)
                                        {
                                            processResults[resultIndex] = new CopyFileResultSucces(fileProcessStarted.Target,
                                                                                                   fileProcessSucces.Target,
                                                                                                   fileProcessStarted.BytesProcessed,
                                                                                                   fileProcessStarted.Hidden,
                                                                                                   fileProcessStarted.LastWriteTime,
                                                                                                   fileProcessStarted.Extension,
                                                                                                   fileCopyParameters.HashType)
                                            {
                                                HashRead = hashSource,
                                                HashWrite = hashTarget
                                            };
                                        }
                                        else //Hashes mismatch
                                        {
                                            processResults[resultIndex] = new CopyFileResultFailure(fileProcessStarted.Target,
                                                                                                    fileProcessSucces.Target,
                                                                                                    fileProcessStarted.BytesProcessed,
                                                                                                    fileProcessStarted.Hidden,
                                                                                                    fileProcessStarted.LastWriteTime,
                                                                                                    fileProcessStarted.Extension,
                                                                                                    CopyFileFailureReason.OTHER,
                                                                                                    fileCopyParameters.HashType,
                                                                                                    false,
                                                                                                    $"Source hash and Copy hash not equal",
                                                                                                    -1)
                                            {
                                                HashRead = hashSource,
                                                HashWrite = hashTarget
                                            };
                                        }
                                    }
                                    else if (processWithResults[1] is HashProcessFailure)
                                    {
                                        // A failed source hash marks the failure as on the source
                                        // and repeats the same message for every destination.
                                        processResults[resultIndex] = new CopyFileResultFailure(fileProcessStarted.Target,
                                                                                                fileProcessSucces.Target,
                                                                                                fileProcessStarted.BytesProcessed,
                                                                                                fileProcessStarted.Hidden,
                                                                                                fileProcessStarted.LastWriteTime,
                                                                                                fileProcessStarted.Extension,
                                                                                                CopyFileFailureReason.OTHER,
                                                                                                fileCopyParameters.HashType,
                                                                                                true,
                                                                                                (processWithResults[1] as HashProcessFailure).Message,
                                                                                                -1);
                                    }
                                    else
                                    {
                                        // Any other case is taken to be a failed destination hash,
                                        // read from the slot right after the write result.
                                        processResults[resultIndex] = new CopyFileResultFailure(fileProcessStarted.Target,
                                                                                                fileProcessSucces.Target,
                                                                                                fileProcessStarted.BytesProcessed,
                                                                                                fileProcessStarted.Hidden,
                                                                                                fileProcessStarted.LastWriteTime,
                                                                                                fileProcessStarted.Extension,
                                                                                                CopyFileFailureReason.OTHER,
                                                                                                fileCopyParameters.HashType,
                                                                                                false,
                                                                                                (processWithResults[index + 1] as HashProcessFailure).Message,
                                                                                                -1);
                                    }
                                }
                                else
                                {
                                    // Reached with no hashing or with only one kind of hashing; no
                                    // hash values are attached.
                                    processResults[resultIndex] = new CopyFileResultSucces(fileProcessStarted.Target, fileProcessSucces.Target, fileProcessStarted.BytesProcessed, fileProcessStarted.Hidden, fileProcessStarted.LastWriteTime, fileProcessStarted.Extension, fileCopyParameters.HashType);
                                }
                            }
                        }

                        resultIndex++;
                    }
                }
            }
            else if (processWithResults[0] is FolderProcessResult)
            {
                // Folder results carry no byte counts or hashes; only targets and, on failure, the
                // exception text and HResult are kept.
                if (processWithResults[0] is FolderProcessSucces)
                {
                    FolderProcessSucces folderStarted = processWithResults[0] as FolderProcessSucces;

                    int resultIndex = 0;
                    for (int index = start; index <= end; index += step)
                    {
                        // Unlike the file branches, resultIndex advances only for present slots,
                        // so results are packed at the front and any unused entries at the end
                        // stay null.
                        if (processWithResults[index] != null)
                        {
                            if (processWithResults[index] is FolderProcessSucces)
                            {
                                processResults[resultIndex] = new CopyDirectoryResultSucces(folderStarted.Target, (processWithResults[index] as FolderProcessSucces).Target);
                            }
                            else
                            {
                                // Any non-success slot is read as a FolderProcessFailure, whose
                                // Exception supplies the message and HResult.
                                var folderFailure = processWithResults[index] as FolderProcessFailure;
                                processResults[resultIndex] = new CopyDirectoryResultFailure(folderStarted.Target,
                                                                                             folderFailure.Target,
                                                                                             CopyDirectoryFailureReason.OTHER,
                                                                                             folderFailure.Exception.Message,
                                                                                             folderFailure.Exception.HResult);
                            }

                            resultIndex++;
                        }
                    }
                }
                else //Source has failed
                {
                    // A failed source folder yields a NotFound failure for every destination, with
                    // the source path as both source and target.
                    FolderProcessFailure folderFailure = processWithResults[0] as FolderProcessFailure;

                    int resultIndex = 0;
                    for (int index = start; index <= end; index += step)
                    {
                        // Without an exception, the failure's own Message is used and the error
                        // number is -1.
                        if (folderFailure.Exception != null)
                        {
                            processResults[resultIndex] = new CopyDirectoryResultFailure(folderFailure.Target,
                                                                                         folderFailure.Target,
                                                                                         CopyDirectoryFailureReason.NotFound,
                                                                                         folderFailure.Exception.Message,
                                                                                         folderFailure.Exception.HResult);
                        }
                        else
                        {
                            processResults[resultIndex] = new CopyDirectoryResultFailure(folderFailure.Target, folderFailure.Target, CopyDirectoryFailureReason.NotFound, folderFailure.Message, -1);
                        }

                        resultIndex++;
                    }
                }
            }

            return processResults;
        }

        /// <summary>
        /// Maps the innermost exception to a failure reason, and sets message and errorNumber for
        /// display. onSource picks FILENOTFOUND over DEVICENOTREADY when a file is missing. A null
        /// exception gives OTHER with an empty message and -1.
        /// </summary>
        public static CopyFileFailureReason GetFailureReasonByException(Exception exceptionTree, bool onSource, out string message, out int errorNumber)
        {
            // Defaults returned for a null exception and kept by any branch that does not
            // overwrite them, such as errorNumber for ArgumentException.
            message = string.Empty;
            errorNumber = -1;

            if (exceptionTree == null)
            {
                return CopyFileFailureReason.OTHER;
            }

            // Only the innermost exception is classified, so a wrapper such as an
            // AggregateException around an IOException is judged as that IOException.
            Exception foundException = exceptionTree;
            while (foundException.InnerException != null)
            {
                foundException = foundException.InnerException;
            }

            // Subclasses such as TaskCanceledException also land here.
            if (foundException is OperationCanceledException)
            {
                message = foundException.Message;
                errorNumber = foundException.HResult;
                return CopyFileFailureReason.CANCELED;
            }

            // Any ArgumentException, including ArgumentNullException, is reported as illegal
            // characters, and errorNumber stays -1.
            if (foundException is ArgumentException)
            {
                message = foundException.Message;
                return CopyFileFailureReason.ILLEGALCHARACTERS;
            }

            // FileNotFoundException derives from IOException, so it has to be tested before the
            // IOException branch to keep its own mapping.
            if (foundException is FileNotFoundException)//Source or target not found
            {
                message = foundException.Message;
                errorNumber = foundException.HResult;
                if (onSource)
                {
                    return CopyFileFailureReason.FILENOTFOUND;
                }

                return CopyFileFailureReason.DEVICENOTREADY;
            }

            if (foundException is IOException)
            {
                // The low 16 bits of the HResult hold the native code: an HResult of 0x80070020
                // masks to 0x20, which is 32 and maps to InUse.
                int nativeOSerrorCode = foundException.HResult & 0x0000ffff;
                message = $"Error {nativeOSerrorCode}: {foundException.Message}";
                errorNumber = nativeOSerrorCode;

                if (nativeOSerrorCode == 32)//Interuptive error message: access denied (in use)
                {
                    return CopyFileFailureReason.InUse;
                }

                // Code 2 is treated as a missing file only when the message also says so.
                // Otherwise it falls through to the drive code list below, which turns it into
                // DEVICENOTREADY even on the source.
                if (nativeOSerrorCode == 2 && foundException.Message.StartsWith("Could not find file"))
                {
                    if (onSource)
                    {
                        return CopyFileFailureReason.FILENOTFOUND;
                    }

                    return CopyFileFailureReason.DEVICENOTREADY;
                }

                if (nativeOSerrorCode == 1392)
                {
                    return CopyFileFailureReason.CORRUPTED;
                }

                // Codes in this list are all reported as DEVICENOTREADY, whichever side failed.
                int[] driveErrorCodes = new int[] { 0x00000002, 0x00000003, 0x00000015, 0x00000022, 0x000003ee, 0x00000035, 0x00000040, 0x00000037, 0x0000045d };

                if (driveErrorCodes.Contains(nativeOSerrorCode))
                {
                    return CopyFileFailureReason.DEVICENOTREADY;
                }

                // Any other native code gives IOERROR, with message and errorNumber already set
                // from the masked code above.
                return CopyFileFailureReason.IOERROR;
            }

            // Exceptions outside the earlier checks keep their full HResult as the error number,
            // whereas IO errors report only the masked native code.
            message = foundException.Message;
            errorNumber = foundException.HResult;

            return CopyFileFailureReason.OTHER;
        }
        #endregion Private Methods
    }
}
