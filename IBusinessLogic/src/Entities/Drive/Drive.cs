/*
 * Models one attached drive for the engine's lists. The constructor captures letter, label, type
 * and free space, then reads the drive's HedgeEnabled.xml to decide Vendor and HedgeEnabled.
 * VolumeLabel, BytesAvailable, Location and PathToProcess raise PropertyChanged on each set so
 * bound views refresh, and the label properties derive display text from VolumeLabel and
 * StorageType.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using Utilities.FileSystem;

namespace IBusinessLogic.Entities.Drive
{
    /// <summary>
    /// An attached drive as the engine lists it.
    /// </summary>
    public class Drive : INotifyPropertyChanged
    {
        public const string HEDGE_ENABLED_FILE = "HedgeEnabled.xml";

        private string m_VolumeLabel;
        private long m_BytesAvailable;
        private DriveLocation m_Location;
        private string m_PathToProcess;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// A null DriveInfo gives an empty drive.
        /// </summary>
        public Drive(DriveInfo driveInfo, bool isNew)
            : this(driveInfo?.RootDirectory.FullName ?? string.Empty, driveInfo?.VolumeLabel ?? string.Empty,
                  driveInfo?.DriveType ?? DriveType.Unknown, driveInfo?.TotalSize ?? 0, driveInfo?.TotalFreeSpace ?? 0, isNew)
        {
        }

        public Drive(string driveLetter, string volumeLabel, DriveType type, long totalSize, long totalFreeSpace, bool isNew)
        {
            // Every Drive gets a fresh Guid, so two instances built for the same letter have
            // different identifiers; SourceDrive and DestinationDrive copy this value.
            Identifier = Guid.NewGuid();
            DriveLetter = driveLetter;
            m_VolumeLabel = volumeLabel;
            StorageType = type;
            m_BytesAvailable = totalFreeSpace;
            // ReadHedgeEnabled builds its path from DriveLetter, so it has to run after
            // DriveLetter is assigned.
            HedgeEnabled = ReadHedgeEnabled();
            // Vendor is decided from the possibly null result before the next line replaces it, so
            // after construction HedgeEnabled is never null and only Vendor tells whether the file
            // was found.
            Vendor = HedgeEnabled != null ? DriveVendor.HedgeEnabled : DriveVendor.Unknown;
            HedgeEnabled = HedgeEnabled ?? new HedgeEnabledInfo();
        }

        public Guid Identifier { get; private set; }
        public string DriveLetter { get; private set; }
        public DriveType StorageType { get; private set; }
        public DriveVendor Vendor { get; private set; }
        public HedgeEnabledInfo HedgeEnabled { get; private set; }
        public DriveCollectionType DriveCollectionType => DriveCollectionType.Drive;
        /// <summary>
        /// Only a CDRom drive type counts as write-protected; no other drive type sets this.
        /// </summary>
        public bool WriteProtected => StorageType == DriveType.CDRom;

        public string VolumeLabel
        {
            get { return m_VolumeLabel; }
            // The event fires on every set, even when the value is unchanged.
            set { m_VolumeLabel = value; NotifyPropertyChanged(); }
        }

        public long BytesAvailable
        {
            get { return m_BytesAvailable; }
            set { m_BytesAvailable = value; NotifyPropertyChanged(); }
        }

        public DriveLocation Location
        {
            get { return m_Location; }
            set { m_Location = value; NotifyPropertyChanged(); }
        }

        /// <summary>
        /// The folder on the drive to copy from or into; null for the whole drive.
        /// </summary>
        public string PathToProcess
        {
            get { return m_PathToProcess; }
            set { m_PathToProcess = value; NotifyPropertyChanged(); }
        }

        /// <summary>
        /// The volume label of a removable, optical or network drive, else empty.
        /// </summary>
        public string DiskLabel => StorageType == DriveType.Removable || StorageType == DriveType.CDRom || StorageType == DriveType.Network ? VolumeLabel ?? string.Empty : string.Empty;

        /// <summary>
        /// For example, an empty label on "E:\" gives "E:\", while the label "CARD01" gives
        /// "CARD01".
        /// </summary>
        public string StandardLabel => string.IsNullOrEmpty(VolumeLabel) ? DriveLetter : VolumeLabel;

        public string DisplayLabel => StandardLabel;

        /// <summary>
        /// The HedgeEnabled.xml at the drive's root with its SelectedPath made absolute; null when there is none
        /// or it can't be read.
        /// </summary>
        private HedgeEnabledInfo ReadHedgeEnabled()
        {
            try
            {
                // With an empty DriveLetter the combined path is just the file name, but the check
                // below returns before it is used.
                var file = Path.Combine(DriveLetter, HEDGE_ENABLED_FILE);
                if (string.IsNullOrEmpty(DriveLetter) || !File.Exists(file))
                    return null;

                var info = XmlUtils.Load<HedgeEnabledInfo>(file);
                // Leading separators are trimmed because Path.Combine drops the first part when
                // the second is rooted; "E:\" with "\Footage" gives "E:\Footage" rather than
                // "\Footage".
                if (!string.IsNullOrEmpty(info.SelectedPath))
                    info.SelectedPath = Path.Combine(DriveLetter, info.SelectedPath.TrimStart('\\', '/'));
                return info;
            }
            catch (Exception)
            {
                // Any read or parse failure, malformed XML included, counts as no file, so the
                // drive ends up with Vendor Unknown and a default HedgeEnabledInfo.
                return null;
            }
        }

        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            // CallerMemberName fills in the calling property's name, such as "PathToProcess".
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
