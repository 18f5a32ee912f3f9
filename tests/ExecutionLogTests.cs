/*
 * Checks ExecutionLog, which records the per-file outcomes of one transfer. On Finish it writes a
 * text report, a copy of that report under Transfer Logs, and a media hash list in the
 * destination. Each test builds a log for a CARD source and a DST destination inside the temp
 * folder and feeds it success, warning, failure or skip records. It then reads the report and
 * parses the single .mhl file. The constructor turns on the LogEnabled setting before any log is
 * created.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using ExecutionLogging;
using IBusinessLogic.Types;
using Xunit;

namespace Tests
{
    public class ExecutionLogTests : ProjectTest
    {
        private readonly string m_Source;
        private readonly string m_Destination;

        public ExecutionLogTests()
        {
            m_Source = m_Temp.Sub("CARD");
            m_Destination = m_Temp.Sub("DST");
            HedgeSettings.SettingProvider.Instance.GetSetting("LogEnabled").SetValue(true);
        }

        private string Src(string name) => Path.Combine(m_Source, name);
        /// <summary>
        /// Joins with a backslash on every platform, so relative paths such as CLIP\A001.mov reach
        /// the log and the hash list entries in that form.
        /// </summary>
        private string Dst(string relative) => m_Destination + "\\" + relative;

        /// <summary>
        /// Finish returns the report path. The report is read and then deleted whether or not the
        /// read throws, so only the copies inside the destination remain.
        /// </summary>
        private string FinishAndRead(ExecutionLog log, string root = null)
        {
            var reportFile = log.Finish(root ?? m_Destination);
            try
            {
                return File.ReadAllText(reportFile);
            }
            finally
            {
                File.Delete(reportFile);
            }
        }

        private XElement[] MhlHashes()
        {
            // Single asserts that there is exactly one hash list in the destination.
            var mhl = Directory.GetFiles(m_Destination, "Hedge Media Hash List - *.mhl").Single();
            return XDocument.Load(mhl).Root.Elements("hash").ToArray();
        }

        [Fact]
        public void WritesTextReportItsCopyAndTheMhl()
        {
            var log = new ExecutionLog(m_Source, m_Destination, "CARD", "DST", HashTypeEnum.XXH64);
            log.Commence();
            log.LogFileExecutionSuccess(Src("A001.mov"), false, DateTime.Now, Dst("CLIP\\A001.mov"), 2048, "44BC2CF5AD770999", "44BC2CF5AD770999", HashTypeEnum.XXH64);
            log.LogSkippedExisting(Src("B002.mov"), false, Dst("CLIP\\B002.mov"), 10);
            log.LogFileExecutionSuccess(Src(".meta"), true, DateTime.Now, Dst(".meta"), 3, "AA", "AA", HashTypeEnum.XXH64);
            var text = FinishAndRead(log);

            Assert.Contains("Source: " + m_Source, text);
            Assert.Contains("Destination: " + m_Destination, text);
            // The hidden count covers files logged with the hidden flag, so .meta is the one
            // hidden file of the two copied; the skipped B002.mov is not counted as transferred.
            Assert.Contains("Total Files Transferred: 2 (1 hidden)", text);
            // 2048 + 3 = 2051 bytes, shown rounded as 2 KB; the 10 bytes of the skipped file are
            // left out.
            Assert.Contains("Total Size: 2 KB (2051 Bytes)", text);
            Assert.Contains("Hash type: XXH64", text);
            Assert.Contains("Total Files already on Destination: 1", text);
            Assert.Contains("Status: Success", text);
            Assert.Contains("#1: A001.mov", text);
            Assert.Contains("#2: B002.mov", text);
            Assert.Contains("#3: .meta", text);
            Assert.Contains("Copy Hash:   44BC2CF5AD770999", text);
            // The copy under Transfer Logs must match the returned report exactly.
            Assert.Equal(text, File.ReadAllText(Directory.GetFiles(Path.Combine(m_Destination, "Transfer Logs")).Single()));

            var hashes = MhlHashes();
            // Only copied files enter the hash list, in logging order, with paths relative to the
            // destination.
            Assert.Equal(new[] { "CLIP\\A001.mov", ".meta" }, hashes.Select(h => (string)h.Element("file")));
            Assert.Equal("44BC2CF5AD770999", (string)hashes[0].Element("xxhash64"));
            Assert.Equal("2048", (string)hashes[0].Element("size"));
        }

        [Fact]
        public void MhlUsesTheElementOfEachFilesHashType()
        {
            var log = new ExecutionLog(m_Source, m_Destination, "CARD", "DST", HashTypeEnum.MD5);
            log.LogFileExecutionSuccess(Src("a"), false, DateTime.Now, Dst("a"), 1, "M", "M", HashTypeEnum.MD5);
            log.LogFileExecutionSuccess(Src("b"), false, DateTime.Now, Dst("sub\\b"), 1, "S", "S", HashTypeEnum.SHA1);
            log.LogFileExecutionSuccess(Src("c"), false, DateTime.Now, Dst("c"), 1, "U", "U", HashTypeEnum.UNKNOWN);
            FinishAndRead(log);

            var hashes = MhlHashes();
            Assert.Equal("M", (string)hashes[0].Element("md5"));
            Assert.Equal("S", (string)hashes[1].Element("sha1"));
            Assert.Equal("sub\\b", (string)hashes[1].Element("file"));
            // A file with the UNKNOWN hash type still gets an entry, but without any hash element.
            Assert.DoesNotContain(hashes[2].Elements(), e => e.Name == "md5" || e.Name == "sha1" || e.Name == "xxhash64");
        }

        [Fact]
        public void FailedStaysFailedAndWarningsComeOnlyFromSuccess()
        {
            var failed = new ExecutionLog(m_Source, m_Destination, "CARD", "DST", HashTypeEnum.MD5);
            failed.LogFileExecutionFailure(Src("a"), false, DateTime.Now, Dst("{a}"), 0, "", "", HashTypeEnum.MD5, CopyFileFailureReason.IOERROR, "disk gone");
            failed.LogFileExecutionWarning(Src("b"), false, DateTime.Now, Dst("{b}"), 0, "", "", HashTypeEnum.MD5, CopyFileFailureReason.VERIFICATIONFAILED, "hash differs");
            failed.LogSkipped(Src("c"), false, CopyFileFailureReason.ILLEGALCHARACTERS, "bad name");
            var text = FinishAndRead(failed);
            // One failure makes the whole status Failed. The warning's path and message still
            // appear, but the test expects no Verification failed heading in this case.
            Assert.Contains("Status: Failed", text);
            Assert.Contains("{b}", text);
            Assert.Contains("hash differs", text);
            Assert.DoesNotContain("Verification failed", text);

            var warned = new ExecutionLog(m_Source, m_Destination, "CARD", "DST", HashTypeEnum.MD5);
            warned.LogFileExecutionWarning(Src("a"), false, DateTime.Now, Dst("a"), 0, "", "", HashTypeEnum.MD5, CopyFileFailureReason.VERIFICATIONFAILED, "hash differs");
            warned.LogSkipped(Src("c"), false, CopyFileFailureReason.ILLEGALCHARACTERS, "bad name");
            text = FinishAndRead(warned);
            // Without a failure, a warning gives Completed with warnings. The warning is numbered
            // #1, and the skipped file is #2 under Could not copy.
            Assert.Contains("Status: Completed with warnings", text);
            Assert.Contains("Verification failed (#1)", text);
            Assert.Contains("Could not copy (#2)", text);

            var failure = new ExecutionLog(m_Source, m_Destination, "CARD", "DST", HashTypeEnum.MD5);
            // A failure with no file attached is enough to make the status Failed.
            failure.LogFailure();
            Assert.Contains("Status: Failed", FinishAndRead(failure));
        }

        [Fact]
        public void RetryReplacesTheLastEntry()
        {
            var log = new ExecutionLog(m_Source, m_Destination, "CARD", "DST", HashTypeEnum.MD5);
            log.LogFileExecutionSuccess(Src("a"), false, DateTime.Now, Dst("a"), 1, "A", "A", HashTypeEnum.MD5);
            log.LogFileExecutionWarning(Src("b"), false, DateTime.Now, Dst("b"), 2, "B", "X", HashTypeEnum.MD5, CopyFileFailureReason.IOERROR, "read error");
            // The trailing true marks a retry, and this success replaces b's warning entry. As a
            // result the count stays 2, the read error text is gone, and b's hash list entry holds
            // B.
            log.LogFileExecutionSuccess(Src("b"), false, DateTime.Now, Dst("b"), 2, "B", "B", HashTypeEnum.MD5, true);
            var text = FinishAndRead(log);

            Assert.Contains("Total Files Transferred: 2", text);
            Assert.DoesNotContain("read error", text);
            Assert.Equal(new[] { "A", "B" }, MhlHashes().Select(h => (string)h.Element("md5")));
        }

        [Fact]
        public void MissingDestinationThrowsAndMissingRootFallsBackToItsParent()
        {
            // The constructor requires the destination folder to exist already.
            Assert.Throws<DirectoryNotFoundException>(() => new ExecutionLog(m_Source, Path.Combine(m_Destination, "gone"), "CARD", "DST", HashTypeEnum.MD5));

            var log = new ExecutionLog(m_Source, m_Destination, "CARD", "DST", HashTypeEnum.MD5);
            log.LogFileExecutionSuccess(Src("a"), false, DateTime.Now, Dst("a"), 1, "A", "A", HashTypeEnum.MD5);
            // The report root below does not exist, so the hash list goes to its parent, /tmp.
            // Files present beforehand are excluded, so only the new file is counted and removed.
            var before = Directory.GetFiles("/tmp", "*.mhl");
            FinishAndRead(log, "/tmp/" + Guid.NewGuid().ToString("N"));
            var written = Directory.GetFiles("/tmp", "*.mhl").Except(before).ToArray();
            foreach (var file in written)
                File.Delete(file);
            Assert.Single(written);
        }
    }
}
