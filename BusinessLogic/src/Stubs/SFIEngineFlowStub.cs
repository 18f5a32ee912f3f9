using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BusinessLogic.Implementation;
using ExecutionLogic.Job;
using ExecutionLogic.Plan;
using IBusinessLogic.Entities.Drive;
using IBusinessLogic.Entities.Job;
using IBusinessLogic.Entities.Plan;
using IBusinessLogic.Entities.Process;
using IBusinessLogic.Entities.WorkFlow;

namespace BusinessLogic.Stubs
{
    /// <summary>
    /// SFI Engine Stub
    /// 
    /// This class is a stub that simulates the SFI Engine.
    /// </summary>
    class SFIEngineFlowStub : SFIEngineBase
    {
        //Job behavior
        private StubJobBehaviour m_Behaviour = StubJobBehaviour.HappyFlow;

        /// <summary>
        /// Construct a SFI Engine stub and set the default Job behaviour
        /// </summary>
        /// <param name="behaviour"></param>
        public SFIEngineFlowStub(StubJobBehaviour behaviour)
        {
            //Set the default Job behaviour
            m_Behaviour = behaviour;

            //Sets the available drives to be started
            foreach (DriveInfo drive in DriveInfo.GetDrives().Where(drive => drive.IsReady))
                Drives.Add(new Drive(drive, false));
        }

        /// <summary>
        /// Clear all drive and transfer lists and add mimicked drives
        /// </summary>
        public override void ReloadDrives()
        {
            // Every list is emptied before new drives are added, so transfers and source or
            // destination choices never point at drives that are gone.
            Drives.Clear();
            Sources.Clear();
            Destinations.Clear();
            Transfers.Clear();
            // A reload leaves exactly five mimicked drives and never includes the real drives the
            // constructor added.
            UpdateDrives();
        }

        /// <summary>
        /// Create a stub plan for all source and destination combinations and start its jobs
        /// </summary>
        public override void Transfer(List<System.Guid> startList = null)
        {
            // With no valid source and destination selection, nothing is planned, and no job or
            // plan is added.
            if (!TransferPossible)
                return;

            // The plan pairs every source with every destination: 2 sources and 3 destinations
            // give 6 jobs.
            List<Tuple<SourceDrive, DestinationDrive>> workflow = new List<Tuple<SourceDrive, DestinationDrive>>();

            //Add all the combinations of source and destination drives
            foreach (Drive source in Sources)
                foreach (Drive destination in Destinations)
                    workflow.Add(new Tuple<SourceDrive, DestinationDrive>(new SourceDrive(source), new DestinationDrive(destination)));

            //Create a new plan with all the drive combinations
            IPlan plan = new StubPlan(m_Behaviour, workflow, WorkFlowProvider.GetDefaultWorkFlows());

            //Add all the transfers to the Transfer list
            foreach (ITransferJob transferJob in plan.Jobs)
            {
                // The handler is attached before the job is listed and started, so no event a job
                // raises is missed.
                transferJob.ExecutionEvent += Job_ExecutionEvent;
                Transfers.Add(transferJob);
            }

            // The plan is kept active so its jobs remain reachable after this call.
            m_ActivePlans.Add(plan);

            //Start transfer
            StartJobs();

            //Reset count for inserted Job events
            NewTransfersCount = 0;
        }

        /// <summary>
        /// Update the drives list to simulate new drives.
        /// </summary>
        public void UpdateDrives()
        {
            // Each call adds five more drives to those already present.
            for (int i = 0; i < 5; i++)
                Drives.Add(MimicNewDrive());
        }

        /// <summary>
        /// Returns a mimicked drive
        /// </summary>
        /// <returns></returns>
        private Drive MimicNewDrive()
        {
            DriveInfo firstIdleDrive = null;

            // Get the first idle drive
            foreach (DriveInfo drive in DriveInfo.GetDrives().Where(drive => drive.IsReady))
            {
                // The filter above already skips drives that are not ready, so this check never
                // fires.
                if (!drive.IsReady)
                    continue;

                firstIdleDrive = drive;
                break;
            }

            // When no drive is ready, the mimicked drive wraps null.
            return new Drive(firstIdleDrive, true);
        }

        protected override void CreateAndAddRepairJob(IVerificationJob verificationJob, IProcessResult verificationResult)
        {
            // The stub plan decides each outcome itself, so the engine never builds follow-up
            // repair or verification jobs.
            throw new System.NotSupportedException();
        }

        protected override void CreateAndAddVerificationJob(ISubTransferJob transferJob)
        {
            throw new System.NotSupportedException();
        }
    }
}
