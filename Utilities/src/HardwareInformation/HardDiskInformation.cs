using System;
using System.Management;

namespace Utilities.HardwareInformation
{
    public class ExtendedDriveInfo
    {
        public string DiskModel { get; set; }
        public string DiskInterface { get; set; }
    }

    public static class HardDiskInformation
    {
        /// <summary>
        /// Model and interface of the disk that holds the drive root (such as "D:\"), from WMI Win32_DiskDrive
        /// through its partitions; null when the disk is not found. A WMI failure gives null too, unless
        /// throwOnError is set.
        /// </summary>
        public static ExtendedDriveInfo GetExtendedDriveInfo(string driveRoot, bool throwOnError)
        {
            try
            {
                var deviceId = driveRoot.TrimEnd('\\', '/');
                foreach (ManagementBaseObject partition in new ManagementObjectSearcher($"ASSOCIATORS OF {{Win32_LogicalDisk.DeviceID='{deviceId}'}} WHERE AssocClass = Win32_LogicalDiskToPartition").Get())
                {
                    foreach (ManagementBaseObject disk in new ManagementObjectSearcher($"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{partition["DeviceID"]}'}} WHERE AssocClass = Win32_DiskDriveToDiskPartition").Get())
                    {
                        return new ExtendedDriveInfo { DiskModel = disk["Model"]?.ToString(), DiskInterface = disk["InterfaceType"]?.ToString() };
                    }
                }
            }
            catch (Exception) when (!throwOnError)
            {
            }

            return null;
        }
    }
}
