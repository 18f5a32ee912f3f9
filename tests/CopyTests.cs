/*
 * Tests copy plans end to end on a temporary card folder: each test plans one source against its
 * destinations with the default work flows, runs the SubTransferJobs and checks files, timestamps,
 * hashes, MHL files, logs and job results. The constructor lays out a clip in a nested folder, an
 * empty file, a dot file, a three-byte text file and two files the copy is expected to leave
 * behind. Settings a test changes are set back in finally blocks, as SettingProvider.Instance
 * carries them into later tests.
 */
using System;
using System.IO;
using System.Linq;
using ExecutionLogic.Job;
using ExecutionLogic.Process;
using IBusinessLogic.Entities.Drive;
using IBusinessLogic.Entities.WorkFlow;
using IBusinessLogic.Types;
using Xunit;
using static Tests.JobRunner;

namespace Tests
{
    public class CopyTests : ProjectTest
    {
        private readonly string m_Source;

        public CopyTests()
        {
            HedgeSettings.SettingProvider.Instance.GetSetting("LogEnabled").SetValue(true);
            m_Source = m_Temp.Sub("CARD");
            // 3 MiB plus 17 bytes, so the clip doesn't end on a whole mebibyte; byte i holds i*7
            // cut to a byte (i = 37 gives 259, stored as 3), so a shifted or truncated copy fails
            // the byte comparison.
            File.WriteAllBytes(Path.Combine(m_Temp.Sub("CARD", "CLIP", "DAY1"), "A001.mov"), Enumerable.Range(0, 3 * 1024 * 1024 + 17).Select(i => (byte)(i * 7)).ToArray());
            File.WriteAllText(Path.Combine(m_Source, "empty.txt"), "");
            File.WriteAllText(Path.Combine(m_Source, ".hidden"), "hidden");
            File.WriteAllText(Path.Combine(m_Source, "abc.txt"), "abc");
            // Thumbs.db and the file under $RECYCLE.BIN are expected to stay behind: the expected
            // file list and the count of four file results leave both out.
            File.WriteAllText(Path.Combine(m_Source, "Thumbs.db"), "blacklisted");
            File.WriteAllText(Path.Combine(m_Temp.Sub("CARD", "$RECYCLE.BIN"), "old.mov"), "blacklisted");
        }

        /// <summary>
        /// Runs every planned job to the end; each is cast to SubTransferJob, one per destination,
        /// in the plan's order.
        /// </summary>
        private SubTransferJob[] Copy(params string[] destinations)
        {
            var source = new SourceDrive(FolderDrive(m_Source));
            var tree = new[] { Tuple.Create(source, destinations.Select(d => new DestinationDrive(FolderDrive(d))).ToArray()) }.ToList();
            var jobs = new ExecutionLogic.Plan.Plan(tree, WorkFlowProvider.GetDefaultWorkFlows()).Jobs.Cast<SubTransferJob>().ToArray();
            RunToEnd(jobs);
            return jobs;
        }

        /// <summary>
        /// Paths keep the leading separator once the root is cut off, as in "/abc.txt"; ordinal
        /// order sorts by character code, so "/.hidden" comes before "/CLIP" and capitals before
        /// "/abc.txt".
        /// </summary>
        private static string[] RelativeFiles(string root) =>
            Directory.GetFiles(root, "*", SearchOption.AllDirectories).Select(f => f.Substring(root.Length)).OrderBy(f => f, StringComparer.Ordinal).ToArray();

        [Fact]
        public void CopiesOneSourceToTwoDestinationsInOnePass()
        {
            var jobs = Copy(m_Temp.Sub("DST1"), m_Temp.Sub("DST2"));

            foreach (var job in jobs)
            {
                Assert.Equal(JobStatus.SUCCEEDED, job.Status);
                // Each destination gets a folder named after the source folder, CARD.
                var copyRoot = Path.Combine(job.DestinationDrive.Path, "CARD");
                var expected = new[] { "/.hidden", "/CLIP/DAY1/A001.mov", "/abc.txt", "/empty.txt" };
                Assert.Equal(expected, RelativeFiles(copyRoot).Where(f => !f.EndsWith(".mhl")));
                foreach (var file in expected)
                {
                    Assert.Equal(File.ReadAllBytes(m_Source + file), File.ReadAllBytes(copyRoot + file));
                    // Each last write time must be carried over to within a millisecond.
                    Assert.InRange((File.GetLastWriteTimeUtc(m_Source + file) - File.GetLastWriteTimeUtc(copyRoot + file)).Duration(), TimeSpan.Zero, TimeSpan.FromMilliseconds(1));
                }

                var files = job.ProcessResults.OfType<CopyFileResultSucces>().ToArray();
                Assert.Equal(4, files.Length);
                Assert.Equal(3, job.ProcessResults.OfType<CopyDirectoryResultSucces>().Count());
                Assert.All(files, f => Assert.Equal(f.HashRead, f.HashWrite));
                Assert.Equal("44BC2CF5AD770999", files.Single(f => f.Source.EndsWith("abc.txt")).HashRead);

                Assert.Single(Directory.GetFiles(Path.Combine(job.DestinationDrive.Path, "Transfer Logs")));
                Assert.Single(Directory.GetFiles(copyRoot, "*.mhl"));
            }
            // One completion event per destination, and the parent lists its sub jobs in plan
            // order.
            Assert.Equal(2, EventLines("File Copy Operation completed").Length);
            Assert.Equal(jobs.Select(j => j.Identifier), jobs[0].Parent.Identifiers);
            Assert.True(jobs[0].Parent.ElapsedTime > TimeSpan.Zero);

            var settings = HedgeSettings.SettingProvider.Instance;
            var io = settings.GetSetting("IOParameters");
            // A further copy under these IOParameters values must still give the clip byte for
            // byte.
            io.SetValue(true, "FileLength");
            io.SetValue(false, "WriteCache");
            try
            {
                Copy(m_Temp.Sub("PRESET"));
                Assert.Equal(File.ReadAllBytes(m_Source + "/CLIP/DAY1/A001.mov"), File.ReadAllBytes(Path.Combine(m_Temp.Path, "PRESET", "CARD", "CLIP", "DAY1", "A001.mov")));

                settings.WriteFiles = settings.WriteFileAttributes = false;
                // With writing switched off the job still reports SUCCEEDED, yet no file lands in
                // the destination.
                Assert.Equal(JobStatus.SUCCEEDED, Copy(m_Temp.Sub("NOWRITE")).Single().Status);
                Assert.False(File.Exists(Path.Combine(m_Temp.Path, "NOWRITE", "CARD", "abc.txt")));
            }
            finally
            {
                io.SetValue(false, "FileLength");
                io.SetValue(true, "WriteCache");
                settings.WriteFiles = settings.WriteFileAttributes = true;
            }
        }

        [Fact]
        public void SkipsFilesAlreadyThereAndNumbersChangedOnes()
        {
            var destination = m_Temp.Sub("DST");
            Copy(destination);
            File.WriteAllText(Path.Combine(m_Source, "abc.txt"), "changed");

            var job = Copy(destination).Single();

            Assert.Equal(JobStatus.SUCCEEDED, job.Status);
            // Copying again into the same folder skips the three unchanged files and writes the
            // changed one beside the old as "abc (2).txt", number before the extension; the filter
            // keeps skipped results out of the copied one.
            Assert.Equal(3, job.ProcessResults.OfType<CopyFileResultSkipped>().Count());
            var copied = job.ProcessResults.OfType<CopyFileResultSucces>().Where(r => !(r is CopyFileResultSkipped)).Single();
            Assert.EndsWith("abc (2).txt", copied.Destination);
            Assert.Equal("changed", File.ReadAllText(Path.Combine(destination, "CARD", "abc (2).txt")));
            Assert.Equal("abc", File.ReadAllText(Path.Combine(destination, "CARD", "abc.txt")));
        }

        /// <summary>
        /// The digests belong to the three bytes "abc" of abc.txt; case is ignored in both the
        /// result and the MHL text, and the finally puts back XXH64, whose digest the first test
        /// expects.
        /// </summary>
        [Theory]
        [InlineData(HedgeSettings.Interfaces.HashTypeEnum.MD5, "900150983CD24FB0D6963F7D28E17F72")]
        [InlineData(HedgeSettings.Interfaces.HashTypeEnum.SHA1, "A9993E364706816ABA3E25717850C26C9CD0D89D")]
        [InlineData(HedgeSettings.Interfaces.HashTypeEnum.XXH64, "44BC2CF5AD770999")]
        public void EachHashTypeGivesItsDigestInResultsAndMhl(HedgeSettings.Interfaces.HashTypeEnum hashType, string digest)
        {
            var hashing = HedgeSettings.SettingProvider.Instance.GetSetting("Hashing");
            hashing.SetValue(hashType, "HashType");
            try
            {
                var job = Copy(m_Temp.Sub("DST")).Single();
                var abc = job.ProcessResults.OfType<CopyFileResultSucces>().Single(f => f.Source.EndsWith("abc.txt"));
                Assert.Equal(digest, abc.HashRead, StringComparer.OrdinalIgnoreCase);
                var mhl = File.ReadAllText(Directory.GetFiles(Path.Combine(m_Temp.Path, "DST", "CARD"), "*.mhl").Single());
                Assert.Contains(digest, mhl, StringComparison.OrdinalIgnoreCase);
            }
            finally
            {
                hashing.SetValue(HedgeSettings.Interfaces.HashTypeEnum.XXH64, "HashType");
            }
        }

        [Fact]
        public void CancellingOneDestinationLetsTheOthersFinish()
        {
            // Four 32 MiB files, 128 MiB in all, keep the jobs busy long enough for the cancel to
            // land mid-copy.
            var big = new byte[32 * 1024 * 1024];
            for (int i = 0; i < 4; i++)
                File.WriteAllBytes(Path.Combine(m_Source, "big" + i + ".mov"), big);
            var source = new SourceDrive(FolderDrive(m_Source));
            var tree = new[] { Tuple.Create(source, new[] { new DestinationDrive(FolderDrive(m_Temp.Sub("DST1"))), new DestinationDrive(FolderDrive(m_Temp.Sub("DST2"))) }) }.ToList();
            var jobs = new ExecutionLogic.Plan.Plan(tree, WorkFlowProvider.GetDefaultWorkFlows()).Jobs.Cast<SubTransferJob>().ToArray();

            // Start returns while the jobs run; waiting for processed bytes makes sure copying has
            // begun before the first job is cancelled, and the second must still finish whole.
            Start(jobs);
            WaitUntil(() => jobs[0].Parent.CurrentBytesProcessed > 0);
            jobs[0].Cancel();
            WaitUntil(() => jobs.All(job => IsFinal(job.Status)));

            Assert.Equal(JobStatus.CANCELED, jobs[0].Status);
            Assert.Equal(JobStatus.SUCCEEDED, jobs[1].Status);
            Assert.Equal(big, File.ReadAllBytes(Path.Combine(m_Temp.Path, "DST2", "CARD", "big3.mov")));
        }
    }
}
