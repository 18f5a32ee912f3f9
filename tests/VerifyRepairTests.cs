/*
 * Copies a three-file CARD folder to two destination folders in the constructor, then has each
 * test damage copies or the source before running a verification job and, where needed, a repair
 * job. Verify attaches an event handler that collects failures into m_Failures before running the
 * job. Repair must pick a source from the connected drives before it runs. Each test then checks
 * job status, the verification counters, file contents and the single line logged under the
 * verify-and-repair event category.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ExecutionLogic.Job;
using ExecutionLogic.Process;
using IBusinessLogic.Entities.Drive;
using IBusinessLogic.Entities.Job;
using IBusinessLogic.Entities.Job.JobEventArgs;
using IBusinessLogic.Entities.WorkFlow;
using IBusinessLogic.Types;
using Xunit;
using static Tests.JobRunner;

namespace Tests
{
    public class VerifyRepairTests : ProjectTest
    {
        private readonly string m_Source;
        private readonly ExecutionLogic.Plan.Plan m_Plan;
        private readonly SubTransferJob[] m_Copies;
        /// <summary>
        /// These are the drives a repair may take its source from: the source folder and both
        /// destinations.
        /// </summary>
        private readonly List<Drive> m_Connected = new List<Drive>();
        /// <summary>
        /// Failures reported by verification events collect here. The tests call Single() on it,
        /// expecting exactly one failure each.
        /// </summary>
        private readonly ConcurrentQueue<VerificationResultFailure> m_Failures = new ConcurrentQueue<VerificationResultFailure>();

        public VerifyRepairTests()
        {
            m_Source = m_Temp.Sub("CARD");
            foreach (var name in new[] { "a.mov", "b.mov", "c.mov" })
                File.WriteAllText(Path.Combine(m_Source, name), "content of " + name);

            var source = FolderDrive(m_Source);
            var destinations = new[] { FolderDrive(m_Temp.Sub("DST1")), FolderDrive(m_Temp.Sub("DST2")) };
            m_Connected.Add(source);
            m_Connected.AddRange(destinations);
            // The plan has one tree entry, copying the source to both destinations, which gives
            // one copy job per destination.
            var tree = new List<Tuple<SourceDrive, DestinationDrive[]>> { Tuple.Create(new SourceDrive(source), destinations.Select(d => new DestinationDrive(d)).ToArray()) };
            m_Plan = new ExecutionLogic.Plan.Plan(tree, WorkFlowProvider.GetDefaultWorkFlows());
            m_Copies = m_Plan.Jobs.Cast<SubTransferJob>().ToArray();
            RunToEnd(m_Copies);
        }

        /// <summary>
        /// For example, Copied(1, "b.mov") is &lt;temp&gt;\DST1\CARD\b.mov, because copies keep the
        /// source folder name under each destination.
        /// </summary>
        private string Copied(int destination, string name) => Path.Combine(m_Temp.Path, "DST" + destination, "CARD", name);

        private VerificationJob Verify(SubTransferJob copy)
        {
            var job = (VerificationJob)m_Plan.CreateVerificationJob(copy);
            // The handler must be attached before RunToEnd, or failures raised during the run
            // would not reach m_Failures.
            job.ExecutionEvent += (sender, args) =>
            {
                if (args is VerificationFailedEventArgs failed)
                    m_Failures.Enqueue((VerificationResultFailure)failed.VerificationResult);
            };
            RunToEnd(job);
            return job;
        }

        private RepairJob Repair(VerificationJob verification, VerificationResultFailure failure)
        {
            var repair = (RepairJob)m_Plan.CreateRepairJob(verification, failure);
            // Chooses among m_Connected where the good copy is taken from. This must happen before
            // the job runs.
            repair.DetermineSourceToRepairFrom(m_Connected);
            RunToEnd(repair);
            return repair;
        }

        private string[] RepairEvents() => EventLines("Destination Verify and Repair");

        [Fact]
        public void VerifiesEveryCopiedFile()
        {
            var job = Verify(m_Copies[0]);

            Assert.Equal(JobStatus.SUCCEEDED, job.Status);
            // All three copied files are counted as verified.
            Assert.Equal(3, job.VerificationAndRepairInformation.NumberOfVerifiedFiles);
            Assert.Equal(0, job.VerificationAndRepairInformation.NumberOfFailedVerifications);
            Assert.Empty(m_Failures);
            Assert.Contains("\"Final State\":\"Success\"", RepairEvents().Single());
        }

        [Fact]
        public void AChangedCopyFailsAndIsRepairedFromTheSource()
        {
            // Changing b.mov and deleting c.mov give different results. Only the changed file
            // raises a failure event, while the missing file is only counted.
            File.WriteAllText(Copied(1, "b.mov"), "CONTENT OF b.mov");
            File.Delete(Copied(1, "c.mov"));

            var verification = Verify(m_Copies[0]);

            Assert.Equal(JobStatus.COMPLETED_WITH_WARNINGS, verification.Status);
            var failure = m_Failures.Single();
            Assert.Equal(VerificationFailureReason.VERIFICATIONFAILED, failure.Reason);
            Assert.EndsWith("b.mov", failure.Source);
            var info = verification.VerificationAndRepairInformation;
            // Two files count as verified, a.mov and b.mov, which includes the one that failed its
            // check.
            Assert.Equal((1, 1, 2), (info.NumberOfFailedVerifications, info.NumberOfMissingFiles, info.NumberOfVerifiedFiles));
            // No verify-and-repair event line is logged until the repair job runs.
            Assert.Empty(RepairEvents());

            var repair = Repair(verification, failure);

            Assert.Equal(JobStatus.SUCCEEDED, repair.Status);
            Assert.Equal("content of b.mov", File.ReadAllText(Copied(1, "b.mov")));
            // Repair updates the same information object that the verification job holds.
            Assert.Equal(1, info.NumberOfRepairedFiles);
            Assert.Contains("\"Final State\":\"Success\"", RepairEvents().Single());
        }

        [Fact]
        public void WithTheSourceGoneTheOtherDestinationsCopyIsUsed()
        {
            // With the source copy deleted and DST2's copy broken, the only good a.mov left is in
            // DST1, so the repair must use that drive.
            File.WriteAllText(Copied(2, "a.mov"), "broken");
            File.Delete(Path.Combine(m_Source, "a.mov"));

            var verification = Verify(m_Copies[1]);
            var repair = Repair(verification, m_Failures.Single());

            Assert.Equal(JobStatus.SUCCEEDED, repair.Status);
            Assert.Equal("content of a.mov", File.ReadAllText(Copied(2, "a.mov")));
            Assert.Equal(m_Copies[0].DestinationDrive.Drive, repair.SourceDrive.Drive);
        }

        [Fact]
        public void WithNoSourceLeftTheRepairFails()
        {
            // Every good a.mov is gone, so the repair reports NOSOURCEAVAILABLE, ends FAILED and
            // counts one file as not repaired.
            File.WriteAllText(Copied(1, "a.mov"), "broken");
            File.Delete(Path.Combine(m_Source, "a.mov"));
            File.Delete(Copied(2, "a.mov"));

            var verification = Verify(m_Copies[0]);
            var repair = Repair(verification, m_Failures.Single());

            Assert.Equal(JobStatus.FAILED, repair.Status);
            Assert.Equal(RepairFailureReason.NOSOURCEAVAILABLE, repair.ProcessResults.OfType<RepairResultFailure>().Single().Reason);
            Assert.Equal(1, verification.VerificationAndRepairInformation.NumberOfNotRepairedFiles);
            Assert.Contains("\"Final State\":\"Failed\"", RepairEvents().Single());
        }
    }
}
