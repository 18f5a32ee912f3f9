using System.Collections.Generic;
using IBusinessLogic.Entities.Job;
using IBusinessLogic.Entities.Process;

namespace IBusinessLogic.Entities.Plan
{
    /// <summary>
    /// The jobs of one transfer: its copies, and the verification and repair jobs created for them.
    /// </summary>
    public interface IPlan
    {
        IReadOnlyList<IJob> Jobs { get; }

        IVerificationJob CreateVerificationJob(ISubTransferJob transferJob);
        IRepairJob CreateRepairJob(IVerificationJob verificationJob, IProcessResult verificationResult);
    }
}
