/*
 * Watches WMI for Win32_LogicalDisk instances and turns their appearance, removal and changes into
 * the DriveAdded, DriveRemoved and DriveChanged events. The constructor starts two watchers at
 * once: one polls each second for any instance operation and acts only on creation and deletion,
 * the other polls every five seconds for modifications of volume name or free space. Both handlers
 * read Name, VolumeName, DriveType, Size and FreeSpace from the event's TargetInstance and pass
 * them as arguments. Dispose stops and releases both watchers.
 */
using System;
using System.IO;
using System.Management;
using System.Reflection;
using log4net;

namespace BusinessLogic.Implementation
{
#pragma warning disable SA1652 // Enable XML documentation output
#pragma warning disable SA1649 // FileName must match TypeName
    internal class DriveDetectorThread : IDisposable
#pragma warning restore SA1649 // FileName must match TypeName
#pragma warning restore SA1652 // Enable XML documentation output
    {
        /// <summary>
        /// Sizes are the Win32_LogicalDisk Size and FreeSpace values in bytes; a drive that reports
        /// none, such as an empty optical drive, arrives as 0.
        /// </summary>
        public delegate void DriveAddedEventHandler(object sender, string driveLetter, string volumeLabel, DriveType type, Int64 totalSize, Int64 totalFreeSpace);
        public delegate void DriveChangedEventHandler(object sender, string driveLetter, string volumeLabel, DriveType type, Int64 totalSize, Int64 totalFreeSpace);
        public delegate void DriveRemovedEventHandler(object sender, string driveLetter);

        private bool m_disposed = false;

        private static readonly ILog m_Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private ManagementEventWatcher m_MediaConnectWatcher = null;
        private ManagementEventWatcher m_MediaChangeWatcher = null;

        public event DriveAddedEventHandler DriveAdded;
        public event DriveChangedEventHandler DriveChanged;
        public event DriveRemovedEventHandler DriveRemoved;

        public DriveDetectorThread()
        {
            // WITHIN 1 asks WMI to poll at one-second intervals; __InstanceOperationEvent also
            // matches modifications, so the handler filters by event class.
            m_MediaConnectWatcher = new ManagementEventWatcher("SELECT * FROM __InstanceOperationEvent WITHIN 1 WHERE TargetInstance ISA \"Win32_LogicalDisk\"");
            m_MediaConnectWatcher.EventArrived += m_MediaConnectWatcher_EventArrived;
            m_MediaConnectWatcher.Start();
            
            // Fires only when the label or free space differs between the previous and current
            // instance, so other property changes are not reported.
            m_MediaChangeWatcher = new ManagementEventWatcher("SELECT * FROM __InstanceModificationEvent WITHIN 5 WHERE TargetInstance ISA \"Win32_LogicalDisk\" AND (PreviousInstance.VolumeName != TargetInstance.VolumeName OR PreviousInstance.FreeSpace != TargetInstance.FreeSpace)");
            m_MediaChangeWatcher.EventArrived += m_MediaChangeWatcher_EventArrived;
            m_MediaChangeWatcher.Start();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The m_disposed flag makes every call after the first do nothing; the watchers are only
        /// stopped when called with disposing true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.m_disposed)
            {
                if (disposing)
                {
                    m_Logger.Info("Disposing");

                    // Free any other managed objects here
                    m_MediaConnectWatcher.Stop();
                    m_MediaConnectWatcher.Dispose();

                    m_MediaChangeWatcher.Stop();
                    m_MediaChangeWatcher.Dispose();
                }
            }

            m_disposed = true;
        }

        private void m_MediaConnectWatcher_EventArrived(object sender, EventArrivedEventArgs e)
        {
            ManagementBaseObject eventObj = e.NewEvent;
            ManagementBaseObject targetInstance = (ManagementBaseObject)eventObj["TargetInstance"];

            // Modification events also reach this switch and fall through without effect, since
            // the second watcher handles them.
            switch (eventObj.ClassPath.ClassName)
            {
                case "__InstanceCreationEvent":
                    // A drive without a volume name gets an empty label. A failure reading or
                    // converting a property, or inside a handler, is logged; DriveAdded is then
                    // not raised.
                    try
                    {
                        LogProperties(targetInstance.Properties);
                        if (DriveAdded != null)
                        {
                            DriveAdded(this, targetInstance.Properties["Name"].Value.ToString(), Convert.ToString(targetInstance.Properties["VolumeName"].Value), (DriveType)Convert.ToInt32(targetInstance.Properties["DriveType"].Value), Convert.ToInt64(targetInstance.Properties["Size"].Value), Convert.ToInt64(targetInstance.Properties["FreeSpace"].Value));
                        }
                    }
                    catch (Exception ex)
                    {
                        m_Logger.Error($"Added drive could not be reported: {ex.Message}");
                    }
                    break;

                case "__InstanceDeletionEvent":
                    // This branch has no try/catch, so an exception from reading Name or from a
                    // DriveRemoved handler leaves this method.
                    DriveRemoved?.Invoke(this, targetInstance.Properties["Name"].Value.ToString());

                    break;
            }
        }

        private void m_MediaChangeWatcher_EventArrived(object sender, EventArrivedEventArgs e)
        {
            ManagementBaseObject eventObj = e.NewEvent;
            ManagementBaseObject targetInstance = (ManagementBaseObject)eventObj["TargetInstance"];

            try
            {
                // Convert.ToString turns a null volume name into an empty string and
                // Convert.ToInt64 turns a null size into 0, so only a missing Name or a bad
                // DriveType throws here.
                DriveChanged?.Invoke(this, targetInstance.Properties["Name"].Value.ToString(), Convert.ToString(targetInstance.Properties["VolumeName"].Value), (DriveType)Convert.ToInt32(targetInstance.Properties["DriveType"].Value), Convert.ToInt64(targetInstance.Properties["Size"].Value), Convert.ToInt64(targetInstance.Properties["FreeSpace"].Value));
            }
            catch (Exception)
            {
                // The drive could have been removed before its properties were read
                LogProperties(targetInstance.Properties);

                // Any failure, including one thrown inside a DriveChanged handler, is reported as
                // a removal of that drive.
                DriveRemoved?.Invoke(this, targetInstance.Properties["Name"].Value.ToString());
            }
        }

        /// <summary>
        /// Reads each property value and discards it without logging anything, so an exception from
        /// reading a value reaches the caller's catch.
        /// </summary>
        private void LogProperties(PropertyDataCollection properties)
        {
            foreach (PropertyData property in properties)
            {
                _ = property.Value;
            }
        }

    }
}
