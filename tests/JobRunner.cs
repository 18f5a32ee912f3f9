/*
 * Test helpers that start jobs the way the engine does and then poll until they finish. Start
 * calls AddToThreadPool before queueing Execute on the pool. RunToEnd waits until every job
 * reaches one of the four final statuses.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using IBusinessLogic.Entities.Drive;
using IBusinessLogic.Entities.Job;
using IBusinessLogic.Types;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs jobs as the engine does: AddToThreadPool, then Execute on a pool thread.
    /// </summary>
    public static class JobRunner
    {
        private static readonly JobStatus[] m_Final = { JobStatus.SUCCEEDED, JobStatus.COMPLETED_WITH_WARNINGS, JobStatus.FAILED, JobStatus.CANCELED };

        public static Drive FolderDrive(string folder)
        {
            // Treats a plain folder as a drive: the DriveInfo for its volume, with the folder
            // itself as the path to process.
            return new Drive(new DriveInfo(folder), false) { PathToProcess = folder };
        }

        public static void Start(IEnumerable<IJob> jobs)
        {
            foreach (var job in jobs)
            {
                job.AddToThreadPool();
                ThreadPool.QueueUserWorkItem(job.Execute);
            }
        }

        public static bool IsFinal(JobStatus status) => m_Final.Contains(status);

        public static void WaitUntil(Func<bool> condition, int seconds = 60)
        {
            var watch = Stopwatch.StartNew();
            // Polls every 20 ms, and the assert fails once the time limit passes, so a stuck job
            // ends the test instead of hanging it.
            while (!condition())
            {
                Assert.True(watch.Elapsed.TotalSeconds < seconds, "timed out");
                Thread.Sleep(20);
            }
        }

        public static void RunToEnd(params IJob[] jobs)
        {
            Start(jobs);
            WaitUntil(() => jobs.All(job => IsFinal(job.Status)));
        }
    }
}
