/*
 * Unit tests for ExecutionLogic rules that need no running job: blacklist path filtering, choosing
 * the destination root folder, splitting thread results per destination, mapping exceptions to
 * failure reasons, and the transfer speed estimate. Entries are built directly by small helpers
 * that fix every parameter a test does not vary. The class is not a ProjectTest, so it creates its
 * own temp folder where it touches disk.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using ExecutionLogic.DataModels;
using ExecutionLogic.Process;
using IBusinessLogic.Entities.BlackList;
using IBusinessLogic.Entities.Drive;
using IBusinessLogic.Entities.Process;
using IBusinessLogic.Entities.WorkFlow;
using IBusinessLogic.Types;
using Xunit;

namespace Tests
{
    public class ExecutionLogicRulesTests
    {
        /// <summary>
        /// A blacklist entry of a type the filter does not handle, used to trigger
        /// NotSupportedException.
        /// </summary>
        private class OtherFilter : IBlackList
        {
            public string BlacklistValue => "x";
        }

        [Fact]
        public void BlackListFilterMatchesNamesAnywhereAndWildCardsAtTheEnd()
        {
            // IgnoreName matches a path segment anywhere, ignoring case; WildCard only checks the
            // last segment.
            var filters = new IBlackList[] { new IgnoreName("$recycle.bin"), new WildCard(".DS_Store") };

            Assert.True("/card/clip/a.mov".PassesBlackListFilter(filters));
            Assert.False("/card/$RECYCLE.BIN/a.mov".PassesBlackListFilter(filters));
            Assert.False("/card/clip/.ds_store".PassesBlackListFilter(filters));
            // A WildCard name used as a folder in the middle of the path does not block the path.
            Assert.True("/card/.DS_Store/a.mov".PassesBlackListFilter(filters));
            Assert.True("/card/a.mov".PassesBlackListFilter(new IBlackList[0]));
            Assert.Throws<NotSupportedException>(() => "/card/a.mov".PassesBlackListFilter(new IBlackList[] { new OtherFilter() }));
            // A blank path is rejected with ArgumentException rather than passing the filter.
            Assert.Throws<ArgumentException>(() => " ".PassesBlackListFilter(filters));
        }

        /// <summary>
        /// Builds an MD5 copy workflow with no blacklist, the label-folder choice, and an optional
        /// folder structure appended under the root.
        /// </summary>
        private static WorkFlowCopy CopyFlow(bool labelFolder, params string[] structure) =>
            new WorkFlowCopy(HashTypeEnum.MD5, new IBlackList[0], labelFolder, new List<string>(structure));

        private static Drive Drive(string root, string label, DriveType type, string path = null) =>
            new Drive(root, label, type, 0, 0, false) { PathToProcess = path };

        [Fact]
        public void DestinationRootGetsTheLabelOrFolderNameAndIsNumbered()
        {
            var card = new SourceDrive(Drive("E:\\", "A001 CAM?", DriveType.Removable));
            var folder = new SourceDrive(Drive("/", "", DriveType.Fixed, "/data/Shoot/Day1"));
            var backup = new DestinationDrive(Drive("F:\\", "BACKUP", DriveType.Fixed, "F:\\Backup\\"));
            var driveRoot = new DestinationDrive(Drive("F:\\", "BACKUP", DriveType.Fixed));

            // With the label folder on, a card uses its volume label with ? replaced by _, and a
            // folder source uses its last folder name. The trailing separator of the destination
            // path is dropped.
            Assert.Equal("F:\\Backup\\A001 CAM_", CopyLogic.GetDestinationRootFolder(card, backup, CopyFlow(true), true, false));
            Assert.Equal("F:\\Backup\\Day1", CopyLogic.GetDestinationRootFolder(folder, backup, CopyFlow(true), true, false));
            // With the label folder off, the root is the destination path itself, or the drive
            // root when no path is set.
            Assert.Equal("F:\\Backup", CopyLogic.GetDestinationRootFolder(card, backup, CopyFlow(false), true, true));
            Assert.Equal("F:\\", CopyLogic.GetDestinationRootFolder(card, driveRoot, CopyFlow(false), true, true));

            using (var temp = new TempFolder())
            {
                temp.Sub("Day1");
                temp.Sub("Day1 (2)");
                var existing = new DestinationDrive(Drive("/", "", DriveType.Fixed, temp.Path));
                // Day1 and Day1 (2) already exist, so the next number, (3), is chosen and the
                // structure folder CLIPS is appended.
                Assert.Equal(temp.Path + "\\Day1 (3)\\CLIPS", CopyLogic.GetDestinationRootFolder(folder, existing, CopyFlow(true, "CLIPS"), true, true));
            }
        }

        /// <summary>
        /// Only the read and write hashing flags vary between cases; every other parameter stays
        /// fixed.
        /// </summary>
        private static FileCopyParameters Parameters(bool readHashing, bool writeHashing) =>
            new FileCopyParameters(0, false, false, false, true, true, false, false, 1024, readHashing, writeHashing, HashTypeEnum.MD5, true, true);

        private static FileProcessSucces File(string target, bool skipped = false) => new FileProcessSucces { Target = target, BytesProcessed = 5, Extension = ".mov", Skipped = skipped };

        [Fact]
        public void ThreadResultsAreSplitPerDestinationForEachHashingLayout()
        {
            // With both hashing flags on, results come in file-then-hash pairs: the first pair is
            // the source and each later pair is one destination. Each destination hash is compared
            // with the source hash, so AA matches, BB gives a mismatch failure, and a file failure
            // maps its exception to a reason.
            var both = CopyLogic.ProcessIThreadProcessResult(new IThreadProcessResult[]
            {
                File("src"), new HashProcessSucces { Hash = "AA" },
                File("d1"), new HashProcessSucces { Hash = "AA" },
                File("d2"), new HashProcessSucces { Hash = "BB" },
                new FileProcessFailure { Target = "d3", Exception = new IOException("gone") }, new HashProcessFailure()
            }, Parameters(true, true));
            Assert.Equal(3, both.Length);
            var copied = Assert.IsType<CopyFileResultSucces>(both[0]);
            Assert.Equal(("src", "d1", "AA", "AA"), (copied.Source, copied.Destination, copied.HashRead, copied.HashWrite));
            Assert.Equal("Source hash and Copy hash not equal", Assert.IsType<CopyFileResultFailure>(both[1]).Message);
            Assert.Equal(CopyFileFailureReason.IOERROR, Assert.IsType<CopyFileResultFailure>(both[2]).Reason);

            // Without hashing, each file result stands alone. A skipped destination becomes a
            // skipped result, and a success carries no hash.
            var plain = CopyLogic.ProcessIThreadProcessResult(new IThreadProcessResult[] { File("src"), File("d1", true), File("d2") }, Parameters(false, false));
            Assert.IsType<CopyFileResultSkipped>(plain[0]);
            Assert.Null(Assert.IsType<CopyFileResultSucces>(plain[1]).HashRead);

            // When reading the source fails, a single failure flagged as on the source is
            // returned, and no destination results follow.
            var readOnly = CopyLogic.ProcessIThreadProcessResult(new IThreadProcessResult[] { new FileProcessFailure { Target = "src", Exception = new FileNotFoundException() }, new HashProcessFailure(), File("d1") }, Parameters(true, false));
            var failure = Assert.IsType<CopyFileResultFailure>(Assert.Single(readOnly));
            Assert.True(failure.FailedOnSource);
            Assert.Equal(CopyFileFailureReason.FILENOTFOUND, failure.Reason);

            // A pair of folder results yields one directory success that names the destination.
            var folders = CopyLogic.ProcessIThreadProcessResult(new IThreadProcessResult[] { new FolderProcessSucces { Target = "src" }, new FolderProcessSucces { Target = "d1" } }, Parameters(false, false));
            Assert.Equal("d1", Assert.IsType<CopyDirectoryResultSucces>(Assert.Single(folders)).Destination);
        }

        [Fact]
        public void ExceptionsMapToCopyFailureReasons()
        {
            string message;
            int number;
            // A null exception falls back to OTHER.
            Assert.Equal(CopyFileFailureReason.OTHER, CopyLogic.GetFailureReasonByException(null, true, out message, out number));
            // An AggregateException is looked inside, so a cancellation it contains gives
            // CANCELED.
            Assert.Equal(CopyFileFailureReason.CANCELED, CopyLogic.GetFailureReasonByException(new AggregateException(new OperationCanceledException()), true, out message, out number));
            Assert.Equal(CopyFileFailureReason.ILLEGALCHARACTERS, CopyLogic.GetFailureReasonByException(new ArgumentException(), true, out message, out number));
            Assert.Equal(CopyFileFailureReason.FILENOTFOUND, CopyLogic.GetFailureReasonByException(new FileNotFoundException(), true, out message, out number));
            // The bool argument changes how FileNotFoundException maps: true gives FILENOTFOUND,
            // false gives DEVICENOTREADY.
            Assert.Equal(CopyFileFailureReason.DEVICENOTREADY, CopyLogic.GetFailureReasonByException(new FileNotFoundException(), false, out message, out number));
            Assert.Equal(CopyFileFailureReason.InUse, CopyLogic.GetFailureReasonByException(new IOException("busy", unchecked((int)0x80070020)), true, out message, out number));
            // IOExceptions are told apart by their HResult. Here the test expects number 32 and
            // the message Error 32: followed by the exception text.
            Assert.Equal((32, "Error 32: busy"), (number, message));
            Assert.Equal(CopyFileFailureReason.CORRUPTED, CopyLogic.GetFailureReasonByException(new IOException("bad", unchecked((int)0x80070570)), true, out message, out number));
            Assert.Equal(CopyFileFailureReason.DEVICENOTREADY, CopyLogic.GetFailureReasonByException(new IOException("not ready", unchecked((int)0x80070015)), true, out message, out number));
            // Other IOException HResults give IOERROR.
            Assert.Equal(CopyFileFailureReason.IOERROR, CopyLogic.GetFailureReasonByException(new IOException("other", unchecked((int)0x80070070)), true, out message, out number));
            Assert.Equal(CopyFileFailureReason.OTHER, CopyLogic.GetFailureReasonByException(new InvalidOperationException(), true, out message, out number));
        }

        [Fact]
        public void SpeedIsTakenOverTheLastFiveSeconds()
        {
            // Speed is measured against a 20 MB total from samples of elapsed time and bytes done.
            const long MB = 1024 * 1024;
            var speed = new Speed(20 * MB);
            speed.UpdateSpeed(TimeSpan.FromSeconds(1), 1 * MB);
            speed.UpdateSpeed(TimeSpan.FromSeconds(2), 2 * MB);
            speed.UpdateSpeed(TimeSpan.FromSeconds(8), 14 * MB);

            // The test expects the 2 s sample as the reference, the latest one at least five
            // seconds before 8 s. The rate is therefore (14 - 2) MB over 6 s, which is 2 MB per
            // second.
            Assert.Equal(12 * MB * 1000 / 6000, speed.Currentspeed);
            // The remaining 20 - 14 = 6 MB at 2 MB per second gives 3 s.
            Assert.Equal(TimeSpan.FromSeconds(3), speed.ExpectedTimeRemaining);

            speed.UpdateSpeed(TimeSpan.FromSeconds(9), 20 * MB);
            // Once all 20 MB are done, the remaining time is zero.
            Assert.Equal(TimeSpan.Zero, speed.ExpectedTimeRemaining);
        }
    }
}
