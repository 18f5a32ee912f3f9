using System;
using System.Collections.Generic;
using System.Linq;
using ExecutionLogic.Job;
using ExecutionLogic.Process;
using IBusinessLogic.Entities.Drive;
using IBusinessLogic.Entities.Job;
using IBusinessLogic.Entities.Plan;
using IBusinessLogic.Entities.Process;
using IBusinessLogic.Entities.WorkFlow;

namespace ExecutionLogic.Plan
{
    /// <summary>
    /// One ConcurrentTransferJob per source, copying it to all its destinations at once. Jobs holds their
    /// SubTransferJobs, then every verification and repair job the plan creates for them.
    /// </summary>
    public class Plan : IPlan
    {
        private readonly List<IJob> m_Jobs = new List<IJob>();
        private readonly IReadOnlyList<IWorkFlow> m_WorkFlows;

        public Plan(List<Tuple<SourceDrive, DestinationDrive[]>> transferTree, IReadOnlyList<IWorkFlow> workFlows)
        {
            m_WorkFlows = workFlows;
            foreach (var branch in transferTree)
            {
                m_Jobs.AddRange(new ConcurrentTransferJob(branch.Item1.CalculatedLabel, branch.Item1, branch.Item2, workFlows).SubTransferJobs);
            }
        }

        public IReadOnlyList<IJob> Jobs
        {
            get
            {
                lock (m_Jobs)
                    return m_Jobs.ToList();
            }
        }

        public IVerificationJob CreateVerificationJob(ISubTransferJob transferJob)
        {
            return Add(new VerificationJob((SubTransferJob)transferJob, m_WorkFlows.OfType<WorkFlowVerification>().First()));
        }

        /// <summary>
        /// The file is copied again from the first connected alternative that still holds it: the source file of
        /// the copy, then its copies on the other destinations of the same source.
        /// </summary>
        public IRepairJob CreateRepairJob(IVerificationJob verificationJob, IProcessResult verificationResult)
        {
            var verification = (VerificationJob)verificationJob;
            var failure = (VerificationResultFailure)verificationResult;
            var transferJob = verification.TransferJob;
            var alternatives = new List<Tuple<SourceDrive, string>>();

            var copied = transferJob.ProcessResults.OfType<CopyFileResultSucces>().FirstOrDefault(result => result.Destination == failure.Source);
            if (copied != null)
            {
                alternatives.Add(Tuple.Create(transferJob.SourceDrive, copied.Source));
                foreach (var sibling in transferJob.Parent.SubTransferJobs.Where(job => job != transferJob))
                {
                    alternatives.AddRange(sibling.ProcessResults.OfType<CopyFileResultSucces>().Where(result => result.Source == copied.Source)
                        .Select(result => Tuple.Create(new SourceDrive(sibling.DestinationDrive.Drive), result.Destination)));
                }
            }

            return Add(new RepairJob(transferJob, transferJob.SourceDrive.Drive.WriteProtected, alternatives, failure, m_WorkFlows, verification.VerificationAndRepairInformation));
        }

        private T Add<T>(T job) where T : IJob
        {
            lock (m_Jobs)
                m_Jobs.Add(job);
            return job;
        }
    }
}
