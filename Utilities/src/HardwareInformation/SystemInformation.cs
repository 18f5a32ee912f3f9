/*
 * Gathers a hardware summary in one call: WMI supplies the computer's model and manufacturer, and
 * the list of network interfaces decides Wifi. Nothing is caught, so a WMI failure reaches the
 * caller.
 */
using System;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;

namespace Utilities.HardwareInformation
{
    public class HardwareInfo
    {
        public string ModelName { get; set; }
        public string Manufacturer { get; set; }
        public bool Wifi { get; set; }
    }

    public static class SystemInformation
    {
        /// <summary>
        /// Model and manufacturer of the computer from WMI (Win32_ComputerSystem), and whether a wireless network
        /// interface is up.
        /// </summary>
        public static HardwareInfo GetHardWareInformation()
        {
            var info = new HardwareInfo();
            // With several rows the last one wins; with none both fields stay null.
            foreach (ManagementBaseObject computer in new ManagementObjectSearcher("SELECT Model, Manufacturer FROM Win32_ComputerSystem").Get())
            {
                info.ModelName = computer["Model"]?.ToString();
                info.Manufacturer = computer["Manufacturer"]?.ToString();
            }

            // Only an 802.11 interface that is up counts, so a wireless adapter that is present
            // but not up leaves Wifi false.
            info.Wifi = NetworkInterface.GetAllNetworkInterfaces().Any(n => n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 && n.OperationalStatus == OperationalStatus.Up);
            return info;
        }
    }
}
