/*
 * Tests the engine that SFIEngineProvider hands out: live transfers with verification and repair,
 * a start list limiting which pairs run, drives moving between lists by Location, ReloadDrives
 * sorting drives by settings, drives appearing and going while the engine runs, and the stub
 * engines' simulated outcomes. Tests that need real volumes mount them with LoopDrive, and each
 * test reaches the live engine through LiveEngine.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BusinessLogic.Implementation;
using ExecutionLogic.Job;
using HedgeSettings;
using IBusinessLogic.Engine;
using IBusinessLogic.Entities.Drive;
using IBusinessLogic.Entities.Job;
using IBusinessLogic.Types;
using Xunit;
using static Tests.JobRunner;

namespace Tests
{
    public class EngineTests : ProjectTest
    {
        /// <summary>
        /// Puts the live implementation back before the base cleanup, so a stub engine set by one
        /// test isn't what the next test gets.
        /// </summary>
        public override void Dispose()
        {
            SFIEngineProvider.Instance.SetLiveImplementation();
            base.Dispose();
        }

        /// <summary>
        /// Switching to the live implementation hands out a different engine with an empty drive
        /// list, as the stub test checks at its end.
        /// </summary>
        private static ISFIEngine LiveEngine()
        {
            SFIEngineProvider.Instance.SetLiveImplementation();
            return SFIEngineProvider.Instance.SFIEngineInterface;
        }

        /// <summary>
        /// Matches a drive whose DriveLetter equals the mount point; null when none does, and
        /// SingleOrDefault throws if two do.
        /// </summary>
        private static Drive Listed(IEnumerable<Drive> list, string root) => list.SingleOrDefault(d => d.DriveLetter == root);

        [Fact]
        public void TransfersCopyVerifyAndRepairThroughTheEnginesOwnEvents()
        {
            var source = m_Temp.Sub("CARD");
            // The 32 MiB file keeps both jobs running long enough for the handler below, attached
            // only after Transfer returns, to be in place before the DST1 job succeeds.
            File.WriteAllBytes(Path.Combine(source, "big.mov"), new byte[32 * 1024 * 1024]);
            File.WriteAllText(Path.Combine(m_Temp.Sub("CARD", "sub"), "late.mov"), "late");
            var engine = LiveEngine();
            engine.Sources.Add(FolderDrive(source));
            engine.Destinations.Add(FolderDrive(m_Temp.Sub("DST1")));
            engine.Destinations.Add(FolderDrive(m_Temp.Sub("DST2")));
            Assert.True(engine.TransferPossible);
            // One source times two destinations gives two new transfers; after Transfer both move
            // to Transfers, leaving none new and no transfer possible.
            Assert.Equal(2, engine.NewTransfersCount);

            engine.Transfer();

            Assert.Equal(2, engine.Transfers.Count);
            Assert.Equal(0, engine.NewTransfersCount);
            Assert.False(engine.TransferPossible);
            var corrupted = Path.Combine(m_Temp.Path, "DST1", "CARD", "sub", "late.mov");
            // Once DST1's copy succeeds the handler overwrites its late.mov with "LATE", the same
            // four bytes long, so only the content differs; verification must restore "late" and
            // report one repaired file on DST1 alone.
            engine.Transfers.Single(t => t.DestinationDrive.Path.EndsWith("DST1")).ExecutionEvent += (sender, e) =>
            {
                if (((IJob)sender).Status == JobStatus.SUCCEEDED)
                    File.WriteAllText(corrupted, "LATE");
            };
            WaitUntil(() => EventLines("Destination Verify and Repair").Length == 2);

            Assert.All(engine.Transfers, t => Assert.Equal(JobStatus.SUCCEEDED, t.Status));
            Assert.Equal("late", File.ReadAllText(corrupted));
            Assert.Single(EventLines("Destination Verify and Repair"), e => e.Contains("\"6 - Amount of Repaired Files\":1"));
        }

        [Fact]
        public void TransferWithAStartListStartsOnlyTheListedPairs()
        {
            var source = FolderDrive(m_Temp.Sub("CARD"));
            var first = FolderDrive(m_Temp.Sub("DST1"));
            var engine = LiveEngine();
            engine.Sources.Add(source);
            engine.Destinations.Add(first);
            engine.Destinations.Add(FolderDrive(m_Temp.Sub("DST2")));

            // The start list holds only the identifier of the source-to-DST1 pair, so only that
            // transfer starts; the DST2 pair stays new, keeping TransferPossible true.
            engine.Transfer(new List<Guid> { ConcurrentTransferJob.GetUniqueIdentifier(new SourceDrive(source), new DestinationDrive(first)) });

            Assert.Equal(first, engine.Transfers.Single().DestinationDrive.Drive);
            Assert.Equal(1, engine.NewTransfersCount);
            Assert.True(engine.TransferPossible);
            // Waits for the copy to end before Dispose switches engines.
            WaitUntil(() => IsFinal(engine.Transfers.Single().Status));
        }

        [Fact]
        public void ALocationChangeMovesOnlyListedDrives()
        {
            using (var first = new LoopDrive(m_Temp.Path, "FIRST"))
            using (var second = new LoopDrive(m_Temp.Path, "SECOND"))
            {
                var engine = LiveEngine();
                engine.ReloadDrives();
                var moved = Listed(engine.Drives, first.MountPoint);
                var unlisted = Listed(engine.Drives, second.MountPoint);
                // The second drive is taken out of Drives first, so setting its Location shows
                // that only listed drives move: it lands in neither Destinations nor Drives.
                engine.Drives.Remove(unlisted);

                moved.Location = DriveLocation.Source;
                unlisted.Location = DriveLocation.Destination;

                Assert.Contains(moved, engine.Sources);
                Assert.DoesNotContain(moved, engine.Drives);
                Assert.DoesNotContain(unlisted, engine.Destinations.Concat(engine.Drives));

                moved.Location = DriveLocation.Destination;
                Assert.Equal(new[] { moved }, engine.Destinations);
                Assert.Empty(engine.Sources);
            }
        }

        private static void WriteHedgeEnabled(string root, bool autoDestination, string selectedPath)
        {
            // Writes the marker file at the drive root, with the bool lower-cased ("True" to
            // "true"), and creates the selected folder it names.
            File.WriteAllText(Path.Combine(root, Drive.HEDGE_ENABLED_FILE),
                $"<HedgeEnabled><AutoDestinationEnabled>{autoDestination.ToString().ToLower()}</AutoDestinationEnabled><SelectedPath>{selectedPath}</SelectedPath></HedgeEnabled>");
            Directory.CreateDirectory(Path.Combine(root, selectedPath));
        }

        [Fact]
        public void ReloadDrivesSortsDrivesByTheSettings()
        {
            using (var card = new LoopDrive(m_Temp.Path, "CARDX", root => Directory.CreateDirectory(Path.Combine(root, "DCIM"))))
            using (var hedge = new LoopDrive(m_Temp.Path, "HEDGEX", root => WriteHedgeEnabled(root, true, "Backup")))
            {
                var engine = LiveEngine();
                engine.ReloadDrives();
                Assert.NotNull(Listed(engine.Drives, card.MountPoint));
                Assert.NotNull(Listed(engine.Drives, hedge.MountPoint));
                Assert.Empty(engine.Sources.Concat(engine.Destinations));

                // Two search patterns split by ';'; with them the card becomes a source processed
                // at its DCIM folder, and with AutoDestinationEnabled the marker drive becomes a
                // destination at its Backup folder.
                SettingProvider.Instance.GetSetting("AutoSource").SetValue(@"X*;*cardx\dcim", "SearchPattern");
                SettingProvider.Instance.GetSetting("AutoDestinationEnabled").SetValue(true);
                engine.ReloadDrives();
                Assert.Equal(Path.Combine(card.MountPoint, "DCIM"), Listed(engine.Sources, card.MountPoint).PathToProcess);
                Assert.Equal(Path.Combine(hedge.MountPoint, "Backup"), Listed(engine.Destinations, hedge.MountPoint).PathToProcess);
                Assert.True(engine.TransferPossible);

                // With ALVARIO's AutoSourceEnabled on, the marker drive is sorted as a source
                // instead, leaving no destinations.
                SettingProvider.Instance.GetSetting("ALVARIO").SetValue(true, "AutoSourceEnabled");
                engine.ReloadDrives();
                Assert.NotNull(Listed(engine.Sources, hedge.MountPoint));
                Assert.Empty(engine.Destinations);
            }
        }

        [Fact]
        public void DrivesAreAddedChangedAndRemovedWhileTheEngineRuns()
        {
            var engine = LiveEngine();
            engine.ReloadDrives();
            using (var card = new LoopDrive(m_Temp.Path, "LATER"))
            {
                // A drive mounted after ReloadDrives must turn up in Drives without another
                // reload.
                WaitUntil(() => Listed(engine.Drives, card.MountPoint) != null, 15);
                engine.ReloadDrives();
                var drive = Listed(engine.Drives, card.MountPoint);
                var free = drive.BytesAvailable;

                // The change watcher compares with its last reading, which may already hold the first write.
                var clips = 0;
                WaitUntil(() =>
                {
                    File.WriteAllBytes(Path.Combine(card.MountPoint, $"clip{clips++}.mov"), new byte[256 * 1024]);
                    System.Threading.Thread.Sleep(1000);
                    return drive.BytesAvailable < free;
                }, 25);

                // After unmounting, the drive must leave Drives on its own.
                card.Unmount();
                WaitUntil(() => Listed(engine.Drives, card.MountPoint) == null, 15);
            }
        }

        [Theory]
        [InlineData(nameof(SFIEngineProvider.SetHappyFlowStubImplementation), JobStatus.SUCCEEDED)]
        [InlineData(nameof(SFIEngineProvider.SetCopyVerificationFailureStubImplementation), JobStatus.COMPLETED_WITH_WARNINGS)]
        [InlineData(nameof(SFIEngineProvider.SetCopyOtherFailureStubImplementation), JobStatus.FAILED)]
        public void StubEnginesSimulateDrivesAndTransfers(string setter, JobStatus expected)
        {
            // Calls the provider setter named in the data row; nameof keeps those names checked
            // when compiling.
            typeof(SFIEngineProvider).GetMethod(setter).Invoke(SFIEngineProvider.Instance, null);
            var engine = SFIEngineProvider.Instance.SFIEngineInterface;

            engine.ReloadDrives();
            // The stub engine lists five drives; one source and two destinations give two
            // transfers, each ending in the status that stub is set to give.
            Assert.Equal(5, engine.Drives.Count);
            engine.Sources.Add(engine.Drives[0]);
            engine.Destinations.Add(engine.Drives[1]);
            engine.Destinations.Add(engine.Drives[2]);
            engine.Transfer();

            Assert.Equal(2, engine.Transfers.Count);
            WaitUntil(() => engine.Transfers.All(t => IsFinal(t.Status)));
            Assert.All(engine.Transfers, t => Assert.Equal(expected, t.Status));

            SFIEngineProvider.Instance.SetLiveImplementation();
            Assert.NotSame(engine, SFIEngineProvider.Instance.SFIEngineInterface);
            Assert.Empty(SFIEngineProvider.Instance.SFIEngineInterface.Drives);
        }
    }
}
