/*
 * Gathers a one-time snapshot of the machine, the plan and release settings, the app version and
 * the Mixpanel identifier. These are exposed as attributed properties, and EventLogsProvider hands
 * the object to its Mixpanel client as super properties. Most values are fixed in the constructor,
 * but the screen size and region getters are evaluated on each read, and the library, city and
 * country values are constants.
 */
using System.Globalization;
using System.Windows;
using HedgeSettings;
using HedgeSettings.Interfaces;
using Mixpanel;
using System;
using Utilities.HardwareInformation;

namespace EventLogging.Interfaces.MixPanelMessages
{
    /// <summary>
    /// Collect information about the system the values are lated added to all log events
    /// </summary>
    class EventSuperProperties
    {
        public EventSuperProperties()
        {
            // When no hardware information is returned, Model, DeviceModel and Manufacturer stay
            // null and Wifi stays false.
            var system = SystemInformation.GetHardWareInformation();
            if (system != null)
            {
                Model = system.ModelName;
                // Model and DeviceModel are both filled from the same model name.
                DeviceModel = system.ModelName;
                Manufacturer = system.Manufacturer;
                Wifi = system.Wifi;
            }

            // Plan and release come from the settings provider's enums and are turned into labels
            // by the converters below.
            PlanType = ConvertPlanType(SettingProvider.Instance.PlanType);
            Release = ConvertReleaseType(SettingProvider.Instance.AppReleaseType);

            // The stored identifier has its dashes removed and is upper-cased, so ab-12-cd is sent
            // as AB12CD.
            DistinctIdentifier = SettingProvider.Instance.GetSetting("MixPanel").GetValue<string>("Identifier").Replace("-", string.Empty).ToUpper();

            var version = SettingProvider.Instance.ApplicationVersion;
            // Formats all four parts of the version, for example 2.1.0.15.
            BuildNumber = string.Format("{0}.{1}.{2}.{3}", version.Major, version.Minor, version.Build, version.Revision);
            
            // Uses the bitness of the operating system, not of the running process, so a 32-bit
            // process on 64-bit Windows still reports 64 bit.
            if (Environment.Is64BitOperatingSystem)
            {
                OsVersion = string.Format(string.Format("{0} 64 bit", Environment.OSVersion.VersionString));
            }
            else
            {
                OsVersion = string.Format(string.Format("{0} 32 bit", Environment.OSVersion.VersionString));
            }            
        }

        [MixpanelName("App Version")]
        public string BuildNumber { get; private set; }
        [MixpanelName("Mixpanel Library")]
        public string MixPanelLibrary { get { return "win"; } }
        [MixpanelName("Library Version")]
        public string MixPanelVersion { get { return "4.0.1"; } }
        [MixpanelName("Release Type")]
        public string Release { get; private set; }

        
        [MixpanelName("OS Version")]
        public string OsVersion { get; private set; }
         
        [MixpanelName("Model")]
        public string Model { get; private set; }
         
        [MixpanelName("Device Model")]
        public string DeviceModel { get; private set; }

        [MixpanelName("Manufacturer")]
        public string Manufacturer { get; private set; }        
        [MixpanelName("Screen Height")]
        public string ScreenHeight { get { return SystemParameters.VirtualScreenHeight.ToString(); } }

        [MixpanelName("Screen Width")]
        public string ScreenWidth { get { return SystemParameters.VirtualScreenWidth.ToString(); } }
        [MixpanelName("Wifi")]
        public bool Wifi { get; private set; }
        [MixpanelName("Distinct ID")]
        public string DistinctIdentifier { get; private set; }
        [MixpanelName("Plan")]
        public string PlanType { get; private set; }
        [MixpanelName("City")]
        public string City { get { return String.Empty; } }

        [MixpanelName("Region")]
        public string Region { get { return RegionInfo.CurrentRegion.Name; } }

        [MixpanelName("Country")]
        public string Country { get { return String.Empty; } }

        /// <summary>
        /// Convert the plan type in a readable string for mixpanel specifications
        /// </summary>
        /// <param name="planType"></param>
        /// <returns></returns>
        internal static string ConvertPlanType(PlanTypeEnum planType)
        {
            // Plan values not listed here are sent as unknown plan.
            switch (planType)
            {
                case PlanTypeEnum.TRIAL:
                    return "Trial";
                case PlanTypeEnum.TRIALEXPIRED:
                    return "Trial expired";
                case PlanTypeEnum.LICENSE:
                    return "Licensed";
                case PlanTypeEnum.LICENSEEXPIRED:
                    return "License expired";
                default:
                    return "unknown plan";
            }
        }

        /// <summary>
        /// Convert the release type in a readable string for mixpanel specifications
        /// </summary>
        /// <param name="releaseType"></param>
        /// <returns></returns>
        internal static string ConvertReleaseType(ReleaseTypeEnum releaseType)
        {         
            // Release types other than the three listed are sent as unknown release type.
            switch (releaseType)
            {
                case ReleaseTypeEnum.ALPHA:
                    return "Alpha";
                case ReleaseTypeEnum.BETA:
                    return "Beta";
                case ReleaseTypeEnum.RELEASE:
                    return "Release";
                default:
                    return "unknown release type";
            }            
        }
    }
}
