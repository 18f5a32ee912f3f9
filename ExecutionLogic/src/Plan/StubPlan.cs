using System;
using System.Collections.Generic;
using System.Linq;
using ExecutionLogic.Job;
using IBusinessLogic.Entities.Drive;
using IBusinessLogic.Entities.Job;
using IBusinessLogic.Entities.Plan;
using IBusinessLogic.Entities.Process;
using IBusinessLogic.Entities.WorkFlow;

namespace ExecutionLogic.Plan
{
    /// <summary>
    /// One simulated StubTransferJob per source and destination pair; it decides each outcome itself, so no
    /// verification or repair job is created.
    /// </summary>
    public class StubPlan : IPlan
    {
        public StubPlan(StubJobBehaviour behaviour, List<Tuple<SourceDrive, DestinationDrive>> workflow, IReadOnlyList<IWorkFlow> workFlows)
        {
            Jobs = workflow.Select(pair => (IJob)new StubTransferJob(behaviour, pair.Item1, pair.Item2)).ToList();
        }

        public IReadOnlyList<IJob> Jobs { get; private set; }

        public IVerificationJob CreateVerificationJob(ISubTransferJob transferJob)
        {
            throw new NotSupportedException();
        }

        public IRepairJob CreateRepairJob(IVerificationJob verificationJob, IProcessResult verificationResult)
        {
            throw new NotSupportedException();
        }
    }
}
