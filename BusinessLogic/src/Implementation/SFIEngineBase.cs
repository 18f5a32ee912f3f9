using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading;
using ExecutionLogic.Job;
using IBusinessLogic.Engine;
using IBusinessLogic.Entities.Drive;
using IBusinessLogic.Entities.Job;
using IBusinessLogic.Entities.Job.JobEventArgs;
using IBusinessLogic.Entities.Plan;
using IBusinessLogic.Entities.Process;
using IBusinessLogic.Types;
using log4net;
using Utilities.ExtendedClasses;
using Drive = IBusinessLogic.Entities.Drive.Drive;

namespace BusinessLogic.Implementation
{
    /// <summary>
    /// What the live and the stub engine share: the drive lists, the transfers, and starting the jobs of the
    /// active plans, with a verification after each finished copy and a repair after each failed verification.
    /// </summary>
    internal abstract class SFIEngineBase : ISFIEngine
    {
        protected static readonly ILog m_Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        protected readonly List<IPlan> m_ActivePlans = new List<IPlan>();
        private readonly HashSet<IJob> m_StartedJobs = new HashSet<IJob>();
        private readonly HashSet<ISubTransferJob> m_FinishedCopies = new HashSet<ISubTransferJob>();

        protected SFIEngineBase()
        {
            Drives = new AsyncObservableCollection<Drive>();
            Sources = new AsyncObservableCollection<Drive>();
            Destinations = new AsyncObservableCollection<Drive>();
            Transfers = new AsyncObservableCollection<ITransferJob>();
            Sources.CollectionChanged += (sender, e) => SetTransferPossibleAndNewTransfersCount();
            Destinations.CollectionChanged += (sender, e) => SetTransferPossibleAndNewTransfersCount();
        }

        public AsyncObservableCollection<Drive> Drives { get; private set; }
        public AsyncObservableCollection<Drive> Sources { get; private set; }
        public AsyncObservableCollection<Drive> Destinations { get; private set; }
        public AsyncObservableCollection<ITransferJob> Transfers { get; private set; }
        public bool TransferPossible { get; private set; }
        public int NewTransfersCount { get; set; }

        public abstract void ReloadDrives();
        public abstract void Transfer(List<Guid> startList = null);
        protected abstract void CreateAndAddVerificationJob(ISubTransferJob transferJob);
        protected abstract void CreateAndAddRepairJob(IVerificationJob verificationJob, IProcessResult verificationResult);

        /// <summary>
        /// Each source with its destinations that have no transfer yet and, with a startList, are listed in it.
        /// </summary>
        protected List<Tuple<SourceDrive, DestinationDrive[]>> BuildNewTreeList(List<Guid> startList)
        {
            var started = new HashSet<Guid>(Transfers.ToList().Select(job => job.Identifier));
            var tree = new List<Tuple<SourceDrive, DestinationDrive[]>>();
            foreach (var source in Sources.ToList())
            {
                var sourceDrive = new SourceDrive(source);
                var destinations = Destinations.ToList().Select(destination => new DestinationDrive(destination)).Where(destination =>
                {
                    var identifier = ConcurrentTransferJob.GetUniqueIdentifier(sourceDrive, destination);
                    return !started.Contains(identifier) && (startList == null || startList.Contains(identifier));
                }).ToArray();

                if (destinations.Length > 0)
                    tree.Add(Tuple.Create(sourceDrive, destinations));
            }

            return tree;
        }

        protected void SetTransferPossibleAndNewTransfersCount()
        {
            NewTransfersCount = BuildNewTreeList(null).Sum(branch => branch.Item2.Length);
            TransferPossible = NewTransfersCount > 0;
        }

        /// <summary>
        /// Puts every job of the active plans that has not been started on the thread pool. A repair job first
        /// looks for a connected drive to repair from.
        /// </summary>
        protected void StartJobs()
        {
            List<IJob> newJobs;
            lock (m_StartedJobs)
            {
                newJobs = m_ActivePlans.ToList().SelectMany(plan => plan.Jobs).Where(job => m_StartedJobs.Add(job)).ToList();
            }

            foreach (var job in newJobs)
            {
                (job as IRepairJob)?.DetermineSourceToRepairFrom(Drives.Concat(Sources).Concat(Destinations).ToList());
                job.AddToThreadPool();
                ThreadPool.QueueUserWorkItem(job.Execute);
            }
        }

        /// <summary>
        /// Moves a listed drive into the list of its new Location.
        /// </summary>
        protected void Drive_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var drive = (Drive)sender;
            if (e.PropertyName == nameof(Drive.Location) && (Drives.Contains(drive) || Sources.Contains(drive) || Destinations.Contains(drive)))
            {
                var target = drive.Location == DriveLocation.Source ? Sources : drive.Location == DriveLocation.Destination ? Destinations : Drives;
                foreach (var list in new[] { Drives, Sources, Destinations }.Where(list => list != target))
                    list.Remove(drive);
                if (!target.Contains(drive))
                    target.Add(drive);
            }

            SetTransferPossibleAndNewTransfersCount();
        }

        /// <summary>
        /// A failed verification gets a repair job; a copy that has ended gets, once, a verification job when the
        /// Hashing setting's Verification is on. The new jobs are then started.
        /// </summary>
        protected void Job_ExecutionEvent(object sender, JobExecutionEventArgs eventArgs)
        {
            var failedVerification = eventArgs as VerificationFailedEventArgs;
            var verificationJob = sender as IVerificationJob;
            var copy = sender as ISubTransferJob;
            if (failedVerification != null && verificationJob != null)
            {
                CreateAndAddRepairJob(verificationJob, failedVerification.VerificationResult);
            }
            else if (copy != null && IsFinal(copy.Status) && HedgeSettings.SettingProvider.Instance.GetSetting("Hashing").GetValue<bool>("Verification"))
            {
                lock (m_FinishedCopies)
                {
                    if (!m_FinishedCopies.Add(copy))
                        return;
                }
                CreateAndAddVerificationJob(copy);
            }

            StartJobs();
        }

        private static bool IsFinal(JobStatus status)
        {
            return status == JobStatus.SUCCEEDED || status == JobStatus.COMPLETED_WITH_WARNINGS || status == JobStatus.FAILED || status == JobStatus.CANCELED;
        }
    }
}
