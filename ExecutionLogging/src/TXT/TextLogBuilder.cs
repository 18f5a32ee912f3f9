/*
 * Writes a plain-text report of one transfer run: a summary header, status-dependent error or
 * warning lines, then one entry per file in up to four sections. WriteReport drives the whole
 * flow. It picks the log path, writes the header, numbers every file across the four lists, builds
 * the warning lines (which cite files by those numbers), and then writes the per-file entries.
 * Exceptions while writing or copying are logged and not rethrown, so the caller always gets the
 * chosen path back, even if the file was left incomplete. If asked, the finished file is also
 * copied into a "Transfer Logs" folder under the report's destination.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ExecutionLogging.Interfaces;
using HedgeSettings;
using Utilities.Formatting;
using LongPath;
using Utilities.Enums;

namespace ExecutionLogging.TXT
{
    /// <summary>
    /// m_Logger, VersionInfo and BuildFileName are inherited from LogBuilderBase; this class adds
    /// no fields of its own.
    /// </summary>
    internal class TextLogBuilder : LogBuilderBase
    {
        /// <summary>
        /// Passes both labels unchanged to the base class and keeps no extra state.
        /// </summary>
        public TextLogBuilder(string sourceLabel, string destinationLabel)
            : base(sourceLabel, destinationLabel) 
        {
        }

        /// <summary>
        /// finaldestinationRootFolder is printed in the header and is also removed from each file's
        /// path, so every entry shows a path relative to that root.
        /// </summary>
        public override string WriteReport(ProcessReport report, string finaldestinationRootFolder, bool writeToDestinationFolder)
        {
            if (report == null)
            {
                throw new ArgumentNullException("The provided report is null");
            }
            // The value built here is opened by the StreamWriter and is also the method's return
            // value, whether or not writing succeeds.
            string reportFilename = FilenameFormatting.EnsureValidFileName(ExecutionLog.TransferLogFolder, BuildFileName("Hedge Log - ", ".txt"));

            m_Logger.DebugFormat(string.Format("Writing report {0}", reportFilename));
            try
            {
                // The log folder must exist before the StreamWriter opens a file inside it, or the
                // open throws.
                if (!Directory.Exists(ExecutionLog.TransferLogFolder))
                {
                    Directory.CreateDirectory(ExecutionLog.TransferLogFolder);
                }
                // Closing the writer at the end of this using block flushes the content before
                // CopyToDestinationFolder reads the file.
                using (System.IO.StreamWriter file = new System.IO.StreamWriter(reportFilename))
                {
                    file.Write(BuildHeader(report, report.Status.GetEnumDescription(), finaldestinationRootFolder));
                    // Numbering has to happen before the warning indexes are built, because they
                    // print Index. For example, with 3 transferred files, 2 skipped files and 1
                    // hidden file, the hidden file becomes #6.
                    ApplyFileIndexing(report);

                    // A failed run shows only the single latest failure message; the warning
                    // indexes are built only for the WARNINGS status.
                    if (report.Status == ReportStatus.FAILED)
                    {
                        string fatalError = GetFatalError(report.Files, report.HiddenFiles);
                        if (!string.IsNullOrEmpty(fatalError))
                        {
                            file.WriteLine(fatalError);
                        }
                    }
                    else if (report.Status == ReportStatus.WARNINGS)
                    {
                        // Verification failures get their own line, written before the line for
                        // files that could not be copied.
                        string verificationWarningIndex = BuildWarningIndexForVerificationFailures(report.Files, report.HiddenFiles);
                        if (!string.IsNullOrEmpty(verificationWarningIndex))
                        {
                            file.WriteLine(verificationWarningIndex);
                        }

                        string genericWarningIndex = BuildWarningIndexForNotCopiedFiles(report.Files, report.HiddenFiles, report.SkippedFiles, report.SkippedHiddenFiles);
                        if (!string.IsNullOrEmpty(genericWarningIndex))
                        {
                            file.WriteLine(genericWarningIndex);
                        }
                    }

                    // A section and its heading are written only when its list is non-empty. The
                    // section order matches the numbering order from ApplyFileIndexing.
                    if (report.Files.Count() > 0)
                    {
                        file.Write(BuildHeader("-- Transferred files --"));
                        foreach (ProcessedFile f in report.Files)
                        {
                            file.Write(BuildProcessedFileLog(finaldestinationRootFolder, f));
                        }
                    }
                    if (report.SkippedFiles.Count() > 0)
                    {
                        file.Write(BuildHeader("-- Skipped files --"));
                        foreach (ProcessedFile f in report.SkippedFiles)
                        {
                            // Skipped entries are built with skipped set to true, so no hash lines
                            // are written for them.
                            file.Write(BuildProcessedFileLog(finaldestinationRootFolder, f, true));
                        }
                    }

                    if (report.HiddenFiles.Count() > 0)
                    {
                        file.Write(BuildHeader("-- Transferred hidden files --"));
                        foreach (ProcessedFile f in report.HiddenFiles)
                        {
                            file.Write(BuildProcessedFileLog(finaldestinationRootFolder, f));
                        } 
                    }
                    if (report.SkippedHiddenFiles.Count() > 0)
                    {
                        file.Write(BuildHeader("-- Skipped hidden files --"));
                        foreach (ProcessedFile f in report.SkippedHiddenFiles)
                        {
                            file.Write(BuildProcessedFileLog(finaldestinationRootFolder, f, true));
                        } 
                    }
                }

                // This runs after the writer is closed and only when the whole write succeeded,
                // because any exception above jumps to the catch.
                if (writeToDestinationFolder)
                {
                    CopyToDestinationFolder(report, reportFilename);
                }
            }

            catch (Exception ex)
            {
                // Only the exception message is logged, and the path is still returned afterwards.
                m_Logger.Error(string.Format("Exception occurred in WriteReport, Message: {0}", ex.Message));
            }

            return reportFilename;
        }

        /// <summary>
        /// Writes a second copy of the report under Destination\Transfer Logs, building the file
        /// name again with BuildFileName. Any failure is logged and swallowed, so it never affects
        /// the path WriteReport returns.
        /// </summary>
        private void CopyToDestinationFolder(ProcessReport report, string reportFilename)
        {
            string destinationFolder = Path.Combine(report.Destination, "Transfer Logs");
            try
            {
                Directory.CreateDirectory(destinationFolder);
                FileInfo reportFile = new FileInfo(reportFilename);
                reportFile.CopyTo(FilenameFormatting.EnsureValidFileName(destinationFolder, BuildFileName("Hedge Log - ", ".txt")));
            }
            catch (Exception ex)
            {
                m_Logger.Error(string.Format("Exception occurred in CopyToDestinationFolder, Message: {0}", ex.Message));
            }
        }

        /// <summary>
        /// Builds the summary block. Hidden counts are added in parentheses; for example, a
        /// TransferredFileCount of 10 with 2 hidden files gives "Total Files Transferred: 10 (2
        /// hidden)". The transferred hidden count comes from HiddenFiles.Count(), but the skipped
        /// hidden count comes from SkippedExistingHiddenFileCount.
        /// </summary>
        private string BuildHeader(ProcessReport report, string status, string finaldestinationRootFolder)
        {
            string hiddenfilesLog = string.Empty;
            if (report.HiddenFiles.Count() > 0)
            {
                hiddenfilesLog = string.Format(" ({0} hidden)", report.HiddenFiles.Count());
            }
            string skippedHiddenfilesLog = string.Empty;
            if (report.SkippedExistingHiddenFileCount > 0)
            {
                skippedHiddenfilesLog = string.Format(" ({0} hidden)", report.SkippedExistingHiddenFileCount);
            }

            StringBuilder builder = new StringBuilder(VersionInfo);
            builder.AppendLine();
            builder.AppendLine();
            builder.AppendLine(string.Format("Source: {0}", report.Source));
            builder.AppendLine(string.Format("Destination: {0}", finaldestinationRootFolder));
            builder.AppendLine();
            builder.AppendLine(string.Format("Started: {0}", report.Started));
            builder.AppendLine(string.Format("Finished: {0}", report.Finished));
            // Rounds to one decimal place, so a duration of 12.345 seconds prints as 12.3.
            builder.AppendLine(string.Format("Duration: {0} seconds", Math.Round(report.Duration.TotalSeconds, 1)));
            builder.AppendLine();
            builder.AppendLine(string.Format("Total Files Transferred: {0}{1}", report.TransferredFileCount, hiddenfilesLog));
            builder.AppendLine(string.Format("Total Size: {0} ({1} Bytes)", ByteFormatting.FormatAsExplorerFileSize(report.TotalNumberOfBytesTransferred),report.TotalNumberOfBytesTransferred));
            builder.AppendLine(string.Format("Hash type: {0}",report.HashType.ToString()));
            builder.AppendLine();
            // The "already on Destination" block appears only when at least one existing file was
            // skipped.
            if (report.SkippedExistingCount > 0)
            {
                builder.AppendLine(string.Format("Total Files already on Destination: {0}{1}", report.SkippedExistingCount, skippedHiddenfilesLog));
                builder.AppendLine(string.Format("Total Size: {0} ({1} Bytes)", ByteFormatting.FormatAsExplorerFileSize(report.TotalNumberOfBytesSkipped),report.TotalNumberOfBytesSkipped));
                builder.AppendLine();
            }
            builder.AppendLine(string.Format("Status: {0}", status));
            return builder.ToString();
        }

        /// <summary>
        /// Section heading: a blank line, then the heading text on its own line.
        /// </summary>
        private string BuildHeader(string headerToBuild)
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine();
            builder.AppendLine(headerToBuild);
            return builder.ToString();
        }

        /// <summary>
        /// Builds one file entry: its number and name, relative path, size, the hashes (for
        /// non-skipped files only) and any error message.
        /// </summary>
        private string BuildProcessedFileLog(string finaldestinationRootFolder, ProcessedFile file, bool skipped = false)
        {
            StringBuilder builder = new StringBuilder();
            string filePath = string.Empty;
            string filename = string.Empty;
            try
            {
                filePath = Path.GetDirectoryName(file.FullPathName);
            }
            catch (ArgumentException)
            {
            }
            try
            {
                filename = Path.GetFileName(file.FileNameSource);
            }
            catch (ArgumentException)
            {
                // Fallback used when GetFileName rejects the path: it keeps the text after the
                // last separator, so "a\b\c.txt" gives "c.txt". With no separator, LastIndexOf
                // returns -1, so the start is 0 and the whole string is kept.
                filename = file.FileNameSource.Substring(file.FileNameSource.LastIndexOf(Path.DirectorySeparatorChar) + 1, file.FileNameSource.Length - file.FileNameSource.LastIndexOf(Path.DirectorySeparatorChar) - 1);
            }

            builder.AppendLine();
            builder.AppendLine(string.Format("#{0}: {1}",
                 file.Index,
                 filename));
            // Replace removes every occurrence of the root. With root "D:\Out", the path
            // "D:\Out\x\y.txt" prints as "\x\y.txt".
            builder.AppendLine(string.Format("Path: {0}", file.FullPathName.Replace(finaldestinationRootFolder, string.Empty)));
            builder.AppendLine(string.Format("Size: {0} bytes", file.FileSize));
            if (!skipped)
            {
                builder.AppendLine(string.Format("Source Hash: {0}", file.SourceHash));
                builder.AppendLine(string.Format("Copy Hash:   {0}", file.CopyHash));
            }
            // An error message is added only when one is present, and it is trimmed so stray
            // whitespace does not shift the layout.
            if (!string.IsNullOrEmpty(file.ErrorMessage))
            {
                builder.AppendLine(file.ErrorMessage.Trim());
            }
            return builder.ToString();
        }

        /// <summary>
        /// Takes the last failed file (any non-null FailureReason) from each list, then keeps
        /// whichever of those two has the later ProcessDate. For example, a regular failure at
        /// 10:01 and a hidden failure at 10:03 yields the hidden file's message.
        /// </summary>
        private string GetFatalError(IList<ProcessedFile> processedFiles, IList<ProcessedFile> processedHiddenFiles)
        {
            List<ProcessedFile> filesContainingError = new List<ProcessedFile>();
            ProcessedFile regularFile = null;
            if (processedFiles.Count > 0)
            {
                regularFile = processedFiles.Where(file => file.FailureReason != null).LastOrDefault();
            }

            if (regularFile != null)
            {
                filesContainingError.Add(regularFile);
            }

            ProcessedFile hiddenFile = null;
            if (processedHiddenFiles.Count > 0)
            {
                hiddenFile = processedHiddenFiles.Where(file => file.FailureReason != null).LastOrDefault();
            }

            if (hiddenFile != null)
            {
                filesContainingError.Add(hiddenFile);
            }

            ProcessedFile latestFailure = filesContainingError.OrderBy(file => file.ProcessDate).LastOrDefault();
            // When no file failed, or the chosen file has no message, an empty string is returned
            // and the caller writes nothing.
            if (latestFailure == null || latestFailure.ErrorMessage == null)
            {
                return string.Empty;
            }
            return latestFailure.ErrorMessage.Trim();
        }

        /// <summary>
        /// Numbers all four lists with one running counter that starts at 1, in the same order
        /// WriteReport prints the sections. This makes each #N unique across the whole report.
        /// </summary>
        private static void ApplyFileIndexing(ProcessReport report)
        {
            int index = 1;
            foreach (ProcessedFile f in report.Files)
            {
                f.Index = index++;
            }
            foreach (ProcessedFile f in report.SkippedFiles)
            {
                f.Index = index++;
            }
            foreach (ProcessedFile f in report.HiddenFiles)
            {
                f.Index = index++;
            }
            foreach (ProcessedFile f in report.SkippedHiddenFiles)
            {
                f.Index = index++;
            }
        }

        private string BuildWarningIndexForVerificationFailures(IList<ProcessedFile> processedFiles, IList<ProcessedFile> processedHiddenFiles)
        {
            string warningIndex = string.Empty;
            
                // Matches transferred and hidden files whose failure reason is VERIFICATIONFAILED;
                // skipped lists are not checked here.
                foreach (ProcessedFile file in processedFiles.Where(file => file.FailureReason != null && file.FailureReason.Value == IBusinessLogic.Types.CopyFileFailureReason.VERIFICATIONFAILED))
                {
                    warningIndex += string.Format("#{0}, ", file.Index);
                }
                foreach (ProcessedFile file in processedHiddenFiles.Where(file => file.FailureReason != null && file.FailureReason.Value == IBusinessLogic.Types.CopyFileFailureReason.VERIFICATIONFAILED))
                {
                    warningIndex += string.Format("#{0}, ", file.Index);
                }
            
            // Each entry is appended as "#N, ", so trimming commas and spaces removes the trailing
            // separator. For example, "#2, #5, " becomes "#2, #5", which is then wrapped as
            // "Verification failed (#2, #5)".
            warningIndex = warningIndex.Trim(new char[] { ',', ' ' });

            if (!string.IsNullOrEmpty(warningIndex))
            {
                warningIndex = string.Format("Verification failed ({0})", warningIndex);
            }

            return warningIndex;
            
        }

        /// <summary>
        /// Counterpart to the verification index: covers transferred files that failed for any
        /// reason other than verification, plus every skipped file that has any failure reason.
        /// </summary>
        private string BuildWarningIndexForNotCopiedFiles(IList<ProcessedFile> processedFiles, IList<ProcessedFile> processedHiddenFiles, IList<ProcessedFile> skippedFiles, IList<ProcessedFile> skippedHiddenFiles)
        {
            string warningIndex = string.Empty;
            
                foreach (ProcessedFile file in processedFiles.Where(file => file.FailureReason != null && file.FailureReason.Value != IBusinessLogic.Types.CopyFileFailureReason.VERIFICATIONFAILED))
                {
                    warningIndex += string.Format("#{0}, ", file.Index);
                }
                foreach (ProcessedFile file in processedHiddenFiles.Where(file => file.FailureReason != null && file.FailureReason.Value != IBusinessLogic.Types.CopyFileFailureReason.VERIFICATIONFAILED))
                {
                    warningIndex += string.Format("#{0}, ", file.Index);
                }
                foreach (ProcessedFile file in skippedFiles.Where(file => file.FailureReason != null))
                {
                    warningIndex += string.Format("#{0}, ", file.Index);
                }
                foreach (ProcessedFile file in skippedHiddenFiles.Where(file => file.FailureReason != null))
                {
                    warningIndex += string.Format("#{0}, ", file.Index);
                }
            

            // Same trimming as the verification index. When nothing matched, the string stays
            // empty and no line is written.
            warningIndex = warningIndex.Trim(new char[] { ',', ' ' });

            if (!string.IsNullOrEmpty(warningIndex))
            {
                warningIndex = string.Format("Could not copy ({0})", warningIndex);
            }

            return warningIndex;
        }
    }
}
