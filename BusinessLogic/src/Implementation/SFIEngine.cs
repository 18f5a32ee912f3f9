/*
 * Keeps the Drives, Sources and Destinations lists in step with the volumes on the machine and
 * starts file transfers from them. ReloadDrives clears every list, adds each ready drive through
 * AddNewDrive and then starts a fresh drive detector, whose added, changed and removed events keep
 * the lists current. AddNewDrive uses the settings provider to place each drive in exactly one of
 * the three lists. List changes are queued on the WPF dispatcher when an Application exists and
 * run inline otherwise. Transfer turns a tree list into a plan of jobs, and later verification and
 * repair jobs are created in the plan that holds the finished job.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IBusinessLogic;
using IBusinessLogic.Entities.Drive;
using IBusinessLogic.Entities.Job;
using IBusinessLogic.Entities.Plan;
using IBusinessLogic.Entities.Process;
using IBusinessLogic.Entities.WorkFlow;
using IBusinessLogic.Types;
using Utilities.FileSystem;
using Drive = IBusinessLogic.Entities.Drive.Drive;


namespace BusinessLogic.Implementation
{
    internal class SFIEngine : SFIEngineBase
    {
        #region Fields

        /// <summary>
        /// Replaced by a new instance on every reload; the previous instance is unsubscribed and
        /// disposed first.
        /// </summary>
        private DriveDetectorThread m_DriveDetectorThread;
        /// <summary>
        /// Flat list of every added drive, whichever of the three lists it went to, used to find a
        /// drive by its letter. It is locked on every access because the detector handlers and the
        /// dispatcher actions both touch it.
        /// </summary>
        private readonly List<Drive> m_ConnectedPhysicalDrives;

        #endregion Fields

        #region Constructor

        public SFIEngine ()
        {
            m_ConnectedPhysicalDrives = new List<Drive>();
        }

        #endregion Constructor

        #region Event Handler

        #region Drive Detector Event Handler

        /// <summary>
        /// Drives reported by the detector are flagged as new, unlike those added during a reload.
        /// </summary>
        private void M_DriveDetectorThread_DriveAdded (object sender, string driveLetter, string volumeLabel, DriveType type, long totalSize, long totalFreeSpace)
        {
            AddNewDrive(driveLetter, volumeLabel, type, totalSize, totalFreeSpace, true);
        }

        /// <summary>
        /// Only the label and free space are copied onto a drive already listed under this letter.
        /// Network drives are left unchanged, and a letter not yet in the flat list is added as a
        /// new drive.
        /// </summary>
        private void M_DriveDetectorThread_DriveChanged (object sender, string driveLetter, string volumeLabel, DriveType type, long totalSize, long totalFreeSpace)
        {
            Drive oldDrive;
            lock (m_ConnectedPhysicalDrives)
                oldDrive = m_ConnectedPhysicalDrives.FirstOrDefault(drive => drive.DriveLetter == driveLetter);
            if (oldDrive != null)
            {
                if (oldDrive.StorageType != DriveType.Network)
                {
                    //Collection not changed, but maybe some Properties?
                    oldDrive.VolumeLabel = volumeLabel;
                    oldDrive.BytesAvailable = totalFreeSpace;
                }

                return;
            }

            AddNewDrive(driveLetter, volumeLabel, type, totalSize, totalFreeSpace, true);
        }

        private void M_DriveDetectorThread_DriveRemoved (object sender, string driveLetter)
        {
            // FirstOrDefault yields null for a letter that is not in a list, so Remove returns
            // false there and nothing is logged.
            System.Action driveRemovedAction = () =>
            {
                if (Drives.Remove(Drives.FirstOrDefault(drive => drive.DriveLetter == driveLetter)))
                {
                    m_Logger.Debug($"Drive {driveLetter} successful deleted from Drives");
                }

                if (Sources.Remove(Sources.FirstOrDefault(drive => drive.DriveLetter == driveLetter)))
                {
                    m_Logger.Debug($"Drive {driveLetter} successful deleted from Sources");
                }

                if (Destinations.Remove(Destinations.FirstOrDefault(drive => drive.DriveLetter == driveLetter)))
                {
                    m_Logger.Debug($"Drive {driveLetter} successful deleted from Destinations");
                }

                lock (m_ConnectedPhysicalDrives)
                    m_ConnectedPhysicalDrives.Remove(m_ConnectedPhysicalDrives.FirstOrDefault(drive => drive.DriveLetter == driveLetter));
            };

            // BeginInvoke returns at once and the removal runs later on the dispatcher thread;
            // without an Application it runs synchronously on the calling thread.
            if (System.Windows.Application.Current != null)
            {
                System.Windows.Application.Current.Dispatcher.BeginInvoke(driveRemovedAction, System.Windows.Threading.DispatcherPriority.Normal);
            }
            else
            {
                driveRemovedAction();
            }
        }

        #endregion Drive Detector Event Handler

        #endregion Event Handler

        #region Methods

        #region Internal Methods

        /// <summary>
        /// Only the scheduling in ReloadDrives is serialized by this lock, because BeginInvoke
        /// returns before the queued reload runs.
        /// </summary>
        private object m_Lock = new object();

        /// <summary>
        /// Example: a drive with Vendor HedgeEnabled goes to Sources when the ALVARIO
        /// AutoSourceEnabled value is true. Otherwise a drive goes to Destinations if both the
        /// global AutoDestinationEnabled setting and the drive's own flag are set. Failing that, it
        /// goes to Sources if AutoSource is enabled and the search pattern matches. Any other drive
        /// stays in Drives with Location not_Set.
        /// </summary>
        private void AddNewDrive(string driveLetter, string volumeLabel, DriveType type, long totalSize, long totalFreeSpace, bool isNew = false)
        {
            Drive newDrive = new Drive(driveLetter, volumeLabel, type, totalSize, totalFreeSpace, isNew);

            // Drive_PropertyChanged is subscribed on every drive before it is placed in any list.
            newDrive.PropertyChanged += Drive_PropertyChanged;

            var driveList = Drives;
            newDrive.Location = DriveLocation.not_Set;
            // The ALVARIO setting is read only when the vendor check passes, because && stops at
            // the first false operand.
            if (newDrive.Vendor == DriveVendor.HedgeEnabled &&
                HedgeSettings.SettingProvider.Instance.GetSetting("ALVARIO").GetValue<bool>("AutoSourceEnabled"))
            {
                driveList = Sources;
                newDrive.Location = DriveLocation.Source;
            }
            else
            {
                if (HedgeSettings.SettingProvider.Instance.GetSetting("AutoDestinationEnabled").GetValue<bool>() &&
                    newDrive.HedgeEnabled.AutoDestinationEnabled)
                {
                    //Check if destination folder exists
                    if (!string.IsNullOrEmpty(newDrive.HedgeEnabled.SelectedPath) &&
                        FileFolderHelper.FileOrFolderExists(newDrive.HedgeEnabled.SelectedPath))
                    {
                        // PathToProcess is set only when the chosen folder is non-empty and
                        // exists; otherwise the drive still becomes a destination.
                        newDrive.PathToProcess = newDrive.HedgeEnabled.SelectedPath;
                    }

                    driveList = Destinations;
                    newDrive.Location = DriveLocation.Destination;
                }

                // Because a destination is never checked against the auto-source rule, the
                // destination choice wins over the search pattern.
                if (driveList != Destinations &&
                    HedgeSettings.SettingProvider.Instance.GetSetting("AutoSource").GetValue<bool>("Enabled"))
                {
                    string sourcePath = string.Empty;
                    if (FileFolderHelper.PathMatchesSearchPattern(driveLetter, volumeLabel,
                        HedgeSettings.SettingProvider.Instance.GetSetting("AutoSource").GetValue<string>("SearchPattern"), ref sourcePath))
                    {
                        // When the pattern matches the drive root, sourcePath equals driveLetter
                        // and PathToProcess is left unset; only a deeper match sets it.
                        if (sourcePath != driveLetter)
                        {
                            newDrive.PathToProcess = sourcePath;
                        }

                        driveList = Sources;
                        newDrive.Location = DriveLocation.Source;
                    }
                }
            }


            System.Action<Utilities.ExtendedClasses.AsyncObservableCollection<Drive>> addDriveAction = (addToList) =>
            {
                addToList.Add(newDrive);

                lock (m_ConnectedPhysicalDrives)
                    m_ConnectedPhysicalDrives.Add(newDrive);
            };

            if (System.Windows.Application.Current != null)
            {
                // The chosen list reaches the queued action as its BeginInvoke argument.
                System.Windows.Application.Current.Dispatcher.BeginInvoke(addDriveAction, System.Windows.Threading.DispatcherPriority.Normal, driveList);
            }
            else
            {
                addDriveAction(driveList);
            }
        }

        #endregion Internal Methods

        #region Override Methods

        public override void ReloadDrives()
        {
            lock (m_Lock)
            {
                System.Action reloadDrivesAction = () =>
                {
                    // m_ConnectedPhysicalDrives is cleared too, so a change reaches the drive objects
                    // listed after the reload.
                    lock (m_ConnectedPhysicalDrives)
                        m_ConnectedPhysicalDrives.Clear();
                    // Clearing all three lists first means a reload never leaves duplicate entries
                    // behind.
                    Drives.Clear();
                    Sources.Clear();
                    Destinations.Clear();

                    // Drives that are not ready are skipped. An exception on one drive is logged
                    // and the loop goes on to the next drive.
                    foreach (var drive in DriveInfo.GetDrives().Where(drive => drive.IsReady))
                    {
                        try
                        {
                            AddNewDrive(drive.RootDirectory.FullName, drive.VolumeLabel, drive.DriveType, drive.TotalSize, drive.TotalFreeSpace);
                        }
                        catch (Exception ex)
                        {
                            m_Logger.Debug($"Exception on adding new Drive: {ex.Message}");
                        }
                    }
                    // The detector is started only after the enumeration, inside the same action.
                    StartDriveDetectorThread();
                };

                if (System.Windows.Application.Current != null)
                {
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(reloadDrivesAction, System.Windows.Threading.DispatcherPriority.Normal);
                }
                else
                {
                    reloadDrivesAction();
                }
            }
        }

        private void StartDriveDetectorThread()
        {
            if (m_DriveDetectorThread != null)
            {
                // Handlers are removed before Dispose, so events from the old detector no longer
                // reach this engine.
                m_DriveDetectorThread.DriveAdded -= M_DriveDetectorThread_DriveAdded;
                m_DriveDetectorThread.DriveRemoved -= M_DriveDetectorThread_DriveRemoved;
                m_DriveDetectorThread.DriveChanged -= M_DriveDetectorThread_DriveChanged;

                m_DriveDetectorThread?.Dispose();
            }

            m_DriveDetectorThread = new DriveDetectorThread();
            m_DriveDetectorThread.DriveAdded += M_DriveDetectorThread_DriveAdded;
            m_DriveDetectorThread.DriveRemoved += M_DriveDetectorThread_DriveRemoved;
            m_DriveDetectorThread.DriveChanged += M_DriveDetectorThread_DriveChanged;
        }

        /// <summary>
        /// Nothing happens unless TransferPossible is true.
        /// </summary>
        public override void Transfer (List<Guid> startList = null)
        {
            if (TransferPossible)
            {
                IPlan newPlan = new ExecutionLogic.Plan.Plan(BuildNewTreeList(startList), WorkFlowProvider.GetDefaultWorkFlows());

                // Jobs are added to Transfers from the last one to the first, and each job gets
                // the execution handler before it is added.
                for (int i = newPlan.Jobs.Count - 1; i >= 0; i--)
                {
                    var job = newPlan.Jobs[i] as ITransferJob;
                    // ReSharper disable once PossibleNullReferenceException
                    job.ExecutionEvent += Job_ExecutionEvent;
                    Transfers.Add(job);
                }

                m_ActivePlans.Add(newPlan);

                // The plan is registered in m_ActivePlans before the jobs start, so later
                // verification and repair lookups can find it.
                StartJobs();
                SetTransferPossibleAndNewTransfersCount();
            }
        }

        protected override void CreateAndAddVerificationJob (ISubTransferJob transferJob)
        {
            // Only a transfer that ended SUCCEEDED gets a verification job. The owning plan is
            // found by job identifier, and First throws InvalidOperationException if no active
            // plan holds the job.
            if (transferJob.Status == JobStatus.SUCCEEDED)
            {
                // ReSharper disable once PossibleNullReferenceException
                m_ActivePlans.First(plan => plan.Jobs.Any(job => job.Identifier == transferJob.Identifier))
                        .CreateVerificationJob(transferJob).ExecutionEvent 
                    += Job_ExecutionEvent;
            }
        }

        /// <summary>
        /// A repair job is created for any verification job passed in, whatever its result, in the
        /// plan that holds that job.
        /// </summary>
        protected override void CreateAndAddRepairJob(IVerificationJob verificationJob, IProcessResult verificationResult)
        {
            // ReSharper disable once PossibleNullReferenceException
            m_ActivePlans.First(plan => plan.Jobs.Any(job => job.Identifier == verificationJob.Identifier))
                .CreateRepairJob(verificationJob, verificationResult).ExecutionEvent 
            += Job_ExecutionEvent;
        }

        #endregion Override Methods

        #endregion Methods
    }
}
