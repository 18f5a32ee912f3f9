using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using ExecutionLogging.Interfaces;
using IBusinessLogic.Types;
using ExecutionLogging.TXT;
using ExecutionLogging.MHL;
using log4net;

using LongPath;
using DirectoryInfo = LongPath.DirectoryInfo;
using Directory = LongPath.Directory;
using Path = LongPath.Path;
using File = LongPath.File;

namespace ExecutionLogging
{
    /// <summary>
    /// This class encapsulates the notions of a generic log file, that holds information about how one
    /// specific task was accomplished (copy from point A to point B). Also, it hides information about
    /// how the process is written to the appropriate log files. It uses the composite pattern to be able
    /// to write different types of files, like TXT or MHL.
    /// </summary>
    public class ExecutionLog : IExecutionLog
    {
        /// <summary>
        /// The logger is named after the declaring type, found through reflection, so log output is
        /// grouped under ExecutionLog.
        /// </summary>
        private static readonly ILog m_Logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        // reason for this lock -> a potential multithreading madness at SaveReport
        private static readonly object m_Lock = new object();
        /// <summary>
        /// This holds all state collected during the job. Every Log* call mutates it, and Finish
        /// hands it to each report builder.
        /// </summary>
        private ProcessReport m_ProcessReport;
        public static string TransferLogFolder
        {
            get
            {
                string appDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                return Path.Combine(appDataFolder, "Hedge", "Transfer Logs");
            }
        }
        public string DestinationFolder { get; set; }

        /// <summary>
        /// The constructor fills this list once, and Finish walks through it to write one report
        /// per builder.
        /// </summary>
        private List<IReportBuilder> m_ReportImplementations = new List<IReportBuilder>();

        /// <summary>
        /// The constructor of the ExecutionLog object takes its arguments directly from the arguments get passed to the execution program that uses this.
        /// We do store some simplified information in the object (like destination and source, with an improved DisplayName), together with labels 
        /// for source and destination devices. 
        /// </summary>
        /// <param name="source">The absolut source address (as specified from the command line)</param>
        /// <param name="destination">The absolut destination address (as specified in command line)</param>
        /// <param name="sourceLabel">The source label (used for display purposes, information included in the exported log files)</param>
        /// <param name="destinationLabel">The destination lavel (used for display purposes, information included in the exported log files)</param>
        /// <param name="hashType">Enum with the type of hashing that will be performed in this transfer for additional data integrity checks.</param>
        public ExecutionLog(string source, string destination, string sourceLabel, string destinationLabel,
            HashTypeEnum hashType)
        {
            m_ProcessReport = new ProcessReport(source, destination, hashType);
            DirectoryInfo destinationDirInfo = new DirectoryInfo(destination);
            DirectoryInfo sourceDirInfo = new DirectoryInfo(source);
            // The check runs after the process report is built but before any builder is added. A
            // missing destination therefore leaves no usable instance, because the constructor
            // throws.
            if (Directory.Exists(destinationDirInfo.FullName) == false)
            {
                m_Logger.Error($"Destination directory does not exist! {destinationDirInfo.FullName}");
                throw new DirectoryNotFoundException("The provided destination does not exists!");
            }
            // This order decides the order in which Finish writes the reports.
            m_ReportImplementations.Add(new TextLogBuilder(sourceLabel, destinationLabel));
            m_ReportImplementations.Add(new MhlLogBuilder(sourceLabel, destinationLabel));
        }
        /// <summary>
        /// Sets the CommencedTime property, filling it with the current time. 
        /// Almost redundant, left for informational reasons also in Logs.
        /// </summary>
        public void Commence()
        {
            // This is local time, not UTC, so the start and finish stamps in the reports are in
            // the machine's time zone.
            m_ProcessReport.Started = System.DateTime.Now;
            m_Logger.DebugFormat(String.Format($"Commence Called {m_ProcessReport.Started}"));
        }

        /// <summary>
        /// Finalizes the process: sets the finish time and writes all reports to the destination.
        /// </summary>
        /// <param name="destinationRootFolder">The copy process's destination root folder.</param>
        /// <returns>The value returned by the text report builder.</returns>
        public string Finish(string destinationRootFolder)
        {
            string reportFilename = string.Empty;
            // The lock is static, so every ExecutionLog instance in the process shares it. Only
            // one report set is written at a time, even across separate jobs.
            lock (m_Lock)
            {
                // This finish time is stamped inside the lock, just before the reports that
                // include it are written.
                m_ProcessReport.Finished = System.DateTime.Now;

                m_Logger.DebugFormat(String.Format($"Finish Called {m_ProcessReport.Finished}"));

                // Builders run in the order they were added in the constructor, text first and
                // then MHL.
                foreach (IReportBuilder builder in m_ReportImplementations)
                {
                    // Only the text builder's return value is kept and returned. The MHL builder's
                    // return value is discarded.
                    if (builder is TextLogBuilder)
                        reportFilename = builder.WriteReport(m_ProcessReport, destinationRootFolder, HedgeSettings.SettingProvider.Instance.GetSetting("LogEnabled").GetValue<bool>());
                    else
                        builder.WriteReport(m_ProcessReport, destinationRootFolder, HedgeSettings.SettingProvider.Instance.GetSetting("LogEnabled").GetValue<bool>());
                }


            }

            return reportFilename;
        }

        /// <summary>
        /// Logs a successfull copy of a file, from a source path to some specific destination.
        /// </summary>
        /// <param name="sourceFileName">The source file address</param>
        /// <param name="hidden">Is the source file marked as hidden?</param>
        /// <param name="lastWriteTime">Source file's last write time</param>
        /// <param name="destinationFileName">Destination file address</param>
        /// <param name="bytesProcessed">How many bytes were written to the destination</param>
        /// <param name="fileHash">Source file MD5 hash value</param>
        /// <param name="copyHash">Destination file MD5 hash value</param>
        /// <param name="hashType">Hashtype used for the generation of fileHash and copyHash (MD5 or xxDigest)</param>
        public void LogFileExecutionSuccess(string sourceFileName, bool hidden, DateTime lastWriteTime, string destinationFileName, long bytesProcessed, string fileHash, string copyHash, HashTypeEnum hashType, bool Retry = false)
        {
            // A success carries no failure reason, so the error message is passed as null.
            LogSucces(sourceFileName, hidden, lastWriteTime, destinationFileName, bytesProcessed, fileHash, copyHash, hashType, null, Retry);
        }

        /// <summary>
        /// Logs the fact that during the copy one error occured for the current file. This method sees the copy process as failure, 
        /// all the way to the end, in Finalize
        /// </summary>
        /// <param name="sourceFileName">The source file address</param>
        /// <param name="hidden">Is the source file marked as hidden?</param>
        /// <param name="lastWriteTime">Source file's last write time</param>
        /// <param name="destinationFileName">Destination file address</param>
        /// <param name="bytesProcessed">How many bytes were written to the destination</param>
        /// <param name="fileHash">Source file MD5 hash value</param>
        /// <param name="copyHash">Destination file MD5 hash value</param>
        /// <param name="hashType">Hashtype used for the generation of fileHash and copyHash (MD5 or xxDigest)</param>
        /// <param name="executionFailure">Failure reason, one of the values in CopyFileFailureReason enum</param>
        /// <param name="errorMessage">Details about the failure, coming from Exception.Message of the raised exception</param>
        public void LogFileExecutionFailure(string sourceFileName, bool hidden, DateTime lastWriteTime, string destinationFileName, long bytesProcessed, string fileHash, string copyHash, HashTypeEnum hashType, CopyFileFailureReason executionFailure, string errorMessage, bool Retry = false)
        {
            // The file entry is recorded first, then the whole job is marked failed.
            LogFailure(sourceFileName, hidden, lastWriteTime, destinationFileName, bytesProcessed, fileHash, copyHash, hashType, executionFailure, errorMessage, Retry);

            // FAILED is terminal. Warning and skip paths only move SUCCESS to WARNINGS and never
            // overwrite FAILED, so later calls cannot raise the status again.
            m_ProcessReport.Status = ReportStatus.FAILED; // This sets the final state of the process to failure, no matter what happens later.
            m_Logger.Warn($"LogExecutionFailure File {destinationFileName} FileHash {fileHash} CopyHash {copyHash}");
        }

        /// <summary>
        /// Logs the fact that during the copy one warning occured for the current file. This method does NOT see the process as failure, 
        /// execution could end with a warning status, meaning a file was missing, corrupted while copy or general errors were found after encountered.
        /// Please specify the correct error type when executing this method.
        /// </summary>
        /// <param name="sourceFileName">The source file address</param>
        /// <param name="hidden">Is the source file marked as hidden?</param>
        /// <param name="lastWriteTime">Source file's last write time</param>
        /// <param name="destinationFileName">Destination file address</param>
        /// <param name="bytesProcessed">How many bytes were written to the destination</param>
        /// <param name="fileHash">Source file MD5 hash value</param>
        /// <param name="copyHash">Destination file MD5 hash value</param>
        /// <param name="hashType">Hashtype used for the generation of fileHash and copyHash (MD5 or xxDigest)</param>
        /// <param name="executionFailure">Failure reason, one of the values in CopyFileFailureReason enum</param>
        /// <param name="errorMessage">Details about the failure, coming from Exception.Message of the raised exception</param>
        public void LogFileExecutionWarning(string sourceFileName, bool hidden, DateTime lastWriteTime, string destinationFileName, long bytesProcessed, string fileHash, string copyHash, HashTypeEnum hashType, CopyFileFailureReason executionFailure, string errorMessage, bool Retry = false)
        {
            // Warnings are stored like failures, with a reason and a message. Only the job status
            // handling differs.
            LogFailure(sourceFileName, hidden, lastWriteTime, destinationFileName, bytesProcessed, fileHash, copyHash, hashType, executionFailure, errorMessage, Retry);

            // This only upgrades SUCCESS to WARNINGS. A report already marked FAILED stays FAILED,
            // so the order of warnings and failures does not matter.
            if (m_ProcessReport.Status == ReportStatus.SUCCESS) // If status was not already set to failure, but this file at least have one warning -> report warning status
                m_ProcessReport.Status = ReportStatus.WARNINGS;

            m_Logger.Warn($"LogExecutionWarning File {destinationFileName} FileHash {fileHash} CopyHash {copyHash}");
        }

        /// <summary>
        /// A simplified version of LogExecutionSuccess.
        /// </summary>
        private void LogSucces(string sourceFileName, bool hidden, DateTime lastWriteTime, string destinationFileName, long bytesProcessed, string fileHash, string copyHash, HashTypeEnum hashType, string errorMessage, bool Retry)
        {
            if (hidden)
            {
                // Retry replaces the most recent entry of the same list (hidden or not) instead of
                // adding a second one for the same file. This only holds if the retried file was
                // the last one logged to that list. On an empty list nothing is removed and the
                // new entry is simply added.
                if (Retry && m_ProcessReport.HiddenFiles.Count > 0)  // the last file was copied previously
                    m_ProcessReport.HiddenFiles.RemoveAt(m_ProcessReport.HiddenFiles.Count - 1);

                m_ProcessReport.HiddenFiles.Add(new ProcessedFile(sourceFileName, destinationFileName, bytesProcessed, lastWriteTime, fileHash, copyHash, hashType));
            }
            else
            {
                // Same retry rule as for hidden files: the last non-hidden entry is dropped and
                // replaced by this attempt's outcome.
                if (Retry && m_ProcessReport.Files.Count > 0)  // the last file was copied previously
                    m_ProcessReport.Files.RemoveAt(m_ProcessReport.Files.Count - 1);

                m_ProcessReport.Files.Add(new ProcessedFile(sourceFileName, destinationFileName, bytesProcessed, lastWriteTime, fileHash, copyHash, hashType));
            }
        }

        /// <summary>
        /// A simplified version of LogExecutionFailure.
        /// </summary>
        private void LogFailure(string sourceFileName, bool hidden, DateTime lastWriteTime, string destinationFileName, long bytesProcessed, string fileHash, string copyHash, HashTypeEnum hashType, CopyFileFailureReason executionFailure, string errorMessage, bool Retry)
        {
            if (hidden)
            {
                // A retry that ends in failure or warning also replaces the previous attempt's
                // entry, so each file keeps only its latest result.
                if (Retry && m_ProcessReport.HiddenFiles.Count > 0)  // the last file was copied previously
                    m_ProcessReport.HiddenFiles.RemoveAt(m_ProcessReport.HiddenFiles.Count - 1);

                m_ProcessReport.HiddenFiles.Add(new ProcessedFile(sourceFileName, destinationFileName, bytesProcessed, lastWriteTime, fileHash, copyHash, hashType, executionFailure, errorMessage));
            }
            else
            {
                // Same replacement rule for non-hidden files, guarded against an empty list.
                if (Retry && m_ProcessReport.Files.Count > 0)  // the last file was copied previously
                    m_ProcessReport.Files.RemoveAt(m_ProcessReport.Files.Count - 1);

                m_ProcessReport.Files.Add(new ProcessedFile(sourceFileName, destinationFileName, bytesProcessed, lastWriteTime, fileHash, copyHash, hashType, executionFailure, errorMessage));
            }
        }

        /// <summary>
        /// Logs the fact that the entire copy process has failed, but without taking into account the "fate" of the individual files.
        /// </summary>
        public void LogFailure()
        {
            // This marks the job failed without adding any file entry, for failures that do not
            // belong to a single file.
            m_ProcessReport.Status = ReportStatus.FAILED;
        }

        /// <summary>
        /// An already existing file is recorded with its source size only. The date is
        /// DateTime.MinValue, the hashes are empty and the hash type is UNKNOWN.
        /// </summary>
        public void LogSkippedExisting(string sourceFileName, bool hidden, string destinationFileName, long sourceFileSize)
        {
            // Hidden and non-hidden skips go to separate lists, matching the split used for copied
            // files.
            if (hidden)
                m_ProcessReport.SkippedHiddenFiles.Add(new ProcessedFile
                (
                    sourceFileName,
                    destinationFileName, //will be read by the reporter as a preformated path to the original file
                    sourceFileSize, // this is the only valid info at this time --> file size, we have it
                    DateTime.MinValue, // can't provide the date properly at this time
                    string.Empty,
                    string.Empty,
                    HashTypeEnum.UNKNOWN
                ));
            else
                m_ProcessReport.SkippedFiles.Add(new ProcessedFile
                (
                    sourceFileName,
                    destinationFileName, // will be read by the reporter as a preformated path to the original file
                    sourceFileSize, // this is the only valid info at this time --> file size, we have it
                    DateTime.MinValue, // can't provide the date properly at this time
                    string.Empty,
                    string.Empty,
                    HashTypeEnum.UNKNOWN
                ));
        }

        /// <summary>
        /// A skipped file has no destination, size, date or hashes at this point. Only the source
        /// path, the reason and the message are meaningful.
        /// </summary>
        public void LogSkipped(
            string sourcePath,
            bool hidden,
            CopyFileFailureReason reason,
            string errorMessage)
        {
            // Hidden skips go to their own list, the same way hidden copies do.
            if (hidden)
                m_ProcessReport.SkippedHiddenFiles.Add(new ProcessedFile
                (
                    sourcePath,
                    string.Empty, // will be read by the reporter as a preformated path to the original file
                    0,
                    DateTime.MinValue, // can't provide the date properly at this time
                    string.Empty,
                    string.Empty,
                    0,
                    reason,
                    errorMessage
                ));
            else
                m_ProcessReport.SkippedFiles.Add(new ProcessedFile
                (
                    sourcePath,
                    string.Empty, // will be read by the reporter as a preformated path to the original file
                    0,
                    DateTime.MinValue, // can't provide the date properly at this time
                    string.Empty,
                    string.Empty,
                    0,
                    reason,
                    errorMessage
                ));

            // A skip with a reason counts as a warning for the whole job. Skips of already
            // existing files go through LogSkippedExisting, which leaves the status unchanged.
            if (m_ProcessReport.Status == ReportStatus.SUCCESS)
                m_ProcessReport.Status = ReportStatus.WARNINGS;
        }
    }
}
