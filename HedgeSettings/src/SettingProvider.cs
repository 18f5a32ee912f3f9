/*
 * Keeps the application's settings in one lazily created SettingProvider that registers a fixed
 * list of ISpecificSetting objects and hands them out by name through GetSetting. It also carries
 * app constants, paths derived from the chosen assembly and the application-data folder, and
 * bindable UI state that raises PropertyChanged on every assignment. Each setting class below
 * switches on a detail name. Some read and write through SpecificSettingBase helpers keyed by that
 * name, while others keep their values only in fields of the object. Results pass through
 * Convert.ChangeType to the requested T, so callers must ask for a type the value converts to.
 */
using HedgeSettings.Interfaces;
using HedgeSettings.Setting;
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Linq;
using Utilities.OperatingSystem;
using LongPath;

namespace HedgeSettings
{
    public class SettingProvider : ISetting, INotifyPropertyChanged
    {
        #region DevMate Keys

        public const string DEV_MATE_COMPANY_NAME = "Example Software";
        public const string DEV_MATE_BUNDLE_ID = "YOUR_DEVMATE_BUNDLE_ID";
        public const string DEV_MATE_ADDITIONAL_INFO = "Initial Windows Version";
        public const string DEV_MATE_LOCALIZATION = "en";
        public const Int64 DEV_MATE_TRAIL_PERIODE = 864000;
        public const bool DEV_MATE_ALLOW_CONTINUE_AT_END_OF_TRAIL = false;

        public const string DEVMATE_RSA_KEY = @"-----BEGIN PUBLIC KEY-----
                YOUR_DEVMATE_RSA_PUBLIC_KEY
                -----END PUBLIC KEY-----";

        public const string DEVMATE_DSA_KEY = @"-----BEGIN PUBLIC KEY-----
                YOUR_DEVMATE_DSA_PUBLIC_KEY
                -----END PUBLIC KEY-----";

        #endregion

        #region Properties

        /// <summary>
        /// Raised by NotifyPropertyChanged after every set of LanguageSettingVisible,
        /// DiskStateVisible, PlanType and TrialDaysLeft, even when the new value equals the old
        /// one.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        public bool LanguageSettingVisible
        {
            get
            {
                return m_LanguageSettingVisible;
            }
            set
            {
                m_LanguageSettingVisible = value;
                NotifyPropertyChanged(nameof(LanguageSettingVisible));
            }
        }
        private bool m_LanguageSettingVisible;

        public bool DiskStateVisible
        {
            get
            {
                return m_DiskStateVisible;
            }
            set
            {
                m_DiskStateVisible = value;
                NotifyPropertyChanged(nameof(DiskStateVisible));
            }
        }

        private bool m_DiskStateVisible;

        /// <summary>
        /// WriteFiles and WriteFileAttributes are plain public fields that both start true;
        /// assigning them raises no PropertyChanged, so bound views will not see the change.
        /// </summary>
        public bool WriteFiles = true;

        public bool WriteFileAttributes = true;

        public const string APPLICATION_NAME = "Hedge";
        public const string HEDGE_FOLDERNAME = "Hedge";
        public const string TRANSFER_LOGS_FOLDERNAME = @"Transfer Logs";
        public const string INSTALLERLOG = "HedgeInstaller.log";
        public const string ACKNOWLEDGMENTS= "content/Acknowledgments.pdf";


        public PlanTypeEnum PlanType
        {
            get
            {
                return m_PlanType;
            }
            set
            {
                m_PlanType = value;
                NotifyPropertyChanged(nameof(PlanType));
            }
        }
        private PlanTypeEnum m_PlanType;

        public int TrialDaysLeft
        {
            get
            {
                return m_TrialDaysLeft;
            }
            set
            {
                m_TrialDaysLeft = value;
                NotifyPropertyChanged(nameof(TrialDaysLeft));
            }
        }
        private int m_TrialDaysLeft;

        /// <summary>
        /// Filled only by the private constructor; HedgeSettings exposes it as IReadOnlyList, so
        /// callers going through that property cannot add or remove settings.
        /// </summary>
        private List<ISpecificSetting> m_SpecificSettings = new List<ISpecificSetting>();
        public IReadOnlyList<ISpecificSetting> HedgeSettings => m_SpecificSettings;
        /// <summary>
        /// True only when the ReleaseType setting reads as ALPHA; BETA, RELEASE and any other value
        /// give false.
        /// </summary>
        public bool CheckForTestUpdates { get { return this.AppReleaseType == ReleaseTypeEnum.ALPHA; } }

        public ReleaseTypeEnum AppReleaseType
        {
            // Reads through the shared Instance and GetSetting rather than this object's own list;
            // GetSetting throws ArgumentException if no registered setting matches ReleaseType
            // case-insensitively.
            get { return SettingProvider.Instance.GetSetting("ReleaseType").GetValue<ReleaseTypeEnum>(); }
        }

        public string AppDataPath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), APPLICATION_NAME);
            }
        }

        public string ExecutablePath
        {
            get
            {
                // Directory of the assembly ApplicationInfo picked, e.g. C:\Program
                // Files\Hedge\Hedge.exe gives C:\Program Files\Hedge.
                return Path.GetDirectoryName(ApplicationInfo.ApplicationLocation);
            }
        }

        public string CompleteInstallerLogPath
        {
            get
            {
                return Path.Combine(this.AppDataPath, INSTALLERLOG);
            }
        }

        public string CompleteAcknowledgementsPath
        {
            get
            {
                // Resolves next to the executable, not under AppDataPath, by joining
                // ExecutablePath with the relative content/Acknowledgments.pdf.
                return Path.Combine(this.ExecutablePath, ACKNOWLEDGMENTS);
            }
        }

        public Version ApplicationVersion
        {
            get
            {
                // Cached after the first read; the version comes from the same assembly
                // ApplicationInfo cached, so repeated reads agree for the life of the process.
                if (m_ApplicationVersion == null)
                    m_ApplicationVersion = ApplicationInfo.ApplicationVersion;

                return m_ApplicationVersion;
            }
        }
        Version m_ApplicationVersion;

        public OSVersion OSVersion
        {
            get
            {
                // UNKNOWN also serves as the not-yet-fetched marker, so if OSVersionInfo itself
                // reports UNKNOWN the lookup runs again on every read.
                if (m_OSVersion == OSVersion.UNKNOWN)
                    m_OSVersion = OSVersionInfo.GetOSVersion();

                return m_OSVersion;
            }
        }
        OSVersion m_OSVersion = OSVersion.UNKNOWN;

        public const string ICON_PATH = "pack://application:,,,/Resources/HedgeLogo.ico";
        public const string LOGO_PATH = "pack://application:,,,/Resources/HedgeLogo.png";
        #endregion

        /// <summary>
        /// Registers fourteen settings in a fixed order. GetSetting returns the first name match,
        /// so the order matters only if two settings report the same SettingName.
        /// </summary>
        private SettingProvider()
        {
            m_SpecificSettings.Add(new CurrentLanguage());
            m_SpecificSettings.Add(new LogEnabled());
            m_SpecificSettings.Add(new NotificationEnabled());
            m_SpecificSettings.Add(new BetaUpdatesEnabled());
            m_SpecificSettings.Add(new AutoSource());
            m_SpecificSettings.Add(new ReleaseType());
            m_SpecificSettings.Add(new FirstRun());
            m_SpecificSettings.Add(new MixPanel());
            m_SpecificSettings.Add(new IOParameters());
            m_SpecificSettings.Add(new Hashing());
            m_SpecificSettings.Add(new AutoDestinationEnabled());
            m_SpecificSettings.Add(new ProgressIndication());
            m_SpecificSettings.Add(new ALVARIO());
            m_SpecificSettings.Add(new Setting.HedgeConnect());
        }

        private static SettingProvider m_SettingProvider;
        /// <summary>
        /// Builds the single instance on first access; the constructor is private, so callers
        /// outside the class obtain the object here and all of them share the settings it holds.
        /// </summary>
        public static SettingProvider Instance
        {
            get
            {
                if (m_SettingProvider == null)
                {
                    m_SettingProvider = new SettingProvider();
                }

                return m_SettingProvider;
            }
        }

        /// <summary>
        /// Null, empty or whitespace names and names with no registered match both throw
        /// ArgumentException rather than returning null, so callers need no null check.
        /// </summary>
        public ISpecificSetting GetSetting(string settingName)
        {
            if (string.IsNullOrWhiteSpace(settingName))
            {
                throw new ArgumentException("The provided setting name is null");
            }

            // Matching ignores case under the current culture, e.g. releasetype finds the same
            // object as ReleaseType; the earliest registered match wins.
            var setting = HedgeSettings.FirstOrDefault(x => x.SettingName.Equals(settingName, StringComparison.CurrentCultureIgnoreCase));
            if (setting == null)
            {
                throw new ArgumentException(string.Format("The provided setting name '{0}' does not exist", settingName));
            }

            return setting;
        }

        /// <summary>
        /// CallerMemberName fills the name only when a caller omits it; the setters above pass
        /// nameof explicitly, which gives the same string.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "") { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName)); }
    }

    namespace Setting
    {
        /// <summary>
        /// Four boolean flags addressed by exact, case-sensitive detail names; enabled, for
        /// example, reaches the default branch instead of matching ALVARIOEnabled.
        /// </summary>
        class ALVARIO : SpecificSettingBase
        {
            public override T GetValue<T>(string settingDetail)
            {
                // A null, empty or whitespace detail throws ArgumentException before the switch,
                // here and in each GetValue below that takes a detail.
                if (string.IsNullOrWhiteSpace(settingDetail))
                {
                    throw new ArgumentException("The provided string is empty");
                }

                switch (settingDetail)
                {
                    case "ALVARIOEnabled":
                        // Each read passes false converted to T as the first argument, with the
                        // detail name as the key. That conversion runs even for non-bool T: string
                        // gives False and int gives 0.
                        return GetRegistryValueSpecialization<T>((T)Convert.ChangeType(false, typeof(T)), "ALVARIOEnabled");

                    case "AutoSourceEnabled":
                        return GetRegistryValueSpecialization<T>((T)Convert.ChangeType(false, typeof(T)), "AutoSourceEnabled");

                    case "AutoStartEnabled":
                        return GetRegistryValueSpecialization<T>((T)Convert.ChangeType(false, typeof(T)), "AutoStartEnabled");

                    case "AutoEjectEnabled":
                        return GetRegistryValueSpecialization<T>((T)Convert.ChangeType(false, typeof(T)), "AutoEjectEnabled");

                    default:
                        ThrowArgumentException(string.Format("Setting Detail: {0} does not exists", settingDetail));
                        return (T)Convert.ChangeType(string.Empty, typeof(T));
                }
            }

            public override void SetValue<T>(T newValue, string settingDetail)
            {
                if (string.IsNullOrWhiteSpace(settingDetail))
                {
                    throw new ArgumentException("The provided string is empty");
                }

                switch (settingDetail)
                {
                    case "ALVARIOEnabled":
                        // Each write is checked against bool by ValidateIsOfType first and then
                        // stored under the same name its GetValue case reads.
                        ValidateIsOfType<T>(newValue, typeof(bool));
                        SetRegistryKeyValue<T>(newValue, "ALVARIOEnabled");
                        break;

                    case "AutoSourceEnabled":
                        ValidateIsOfType<T>(newValue, typeof(bool));
                        SetRegistryKeyValue<T>(newValue, "AutoSourceEnabled");
                        break;

                    case "AutoStartEnabled":
                        ValidateIsOfType<T>(newValue, typeof(bool));
                        SetRegistryKeyValue<T>(newValue, "AutoStartEnabled");
                        break;

                    case "AutoEjectEnabled":
                        ValidateIsOfType<T>(newValue, typeof(bool));
                        SetRegistryKeyValue<T>(newValue, "AutoEjectEnabled");
                        break;

                    default:
                        ThrowArgumentException(string.Format("Setting Detail: {0} does not exists", settingDetail));
                        break;
                }
            }
        }

        class FirstRun : SpecificSettingBase
        {
            /// <summary>
            /// Returns true only on the call that finds no key; that call creates it with true.
            /// Every later call sees the key and returns false without reading its content, so
            /// callers that need the answer more than once must keep the first result.
            /// </summary>
            public override T GetValue<T>()
            {
                // The type check runs before the existence test, so a wrong T never creates the
                // key.
                this.ValidateIsBoolean<T>();

                var firstRun = false;
                if (!RegistryKeyExists())
                {
                    SpecificSettingBase.m_Logger.Debug("Initial run of application, creating registry key");
                    this.SetRegistryKeyValue<bool>(true);
                    firstRun = true;
                }
                return (T)Convert.ChangeType(firstRun, typeof(T));
            }

            public override void SetValue<T>(T newValue)
            {
                // Always throws, so the flag can only come into being through GetValue.
                throw new NotImplementedException("This value is created on first call, and cannot be set.");
            }
        }

        class ProgressIndication : SpecificSettingBase
        {
            public override T GetValue<T>(string settingDetail)
            {
                if (string.IsNullOrWhiteSpace(settingDetail))
                {
                    throw new ArgumentException("The provided string is empty");
                }

                // Upper-casing makes the detail case-insensitive, so transfer, Transfer and
                // TRANSFER all match.
                var normalized = settingDetail.ToUpper();

                if (normalized == "TRANSFER")
                {
                    // Only T equal to ProgressIndicationType gets the stored value: the int read
                    // under Transfer, with 0 passed as the first argument, is cast to the enum,
                    // e.g. a stored 2 becomes the member whose value is 2.
                    if (typeof(T).Equals(typeof(ProgressIndicationType)))
                    {
                        return (T)Convert.ChangeType((ProgressIndicationType)this.GetRegistryValueSpecialization<int>(0, "Transfer"), typeof(T));
                    }
                }
                else
                {
                    ThrowArgumentException(string.Format("Setting Detail: {0} does not exists", settingDetail));
                }

                return (T)Convert.ChangeType(string.Empty, typeof(T));
            }

            public override void SetValue<T>(T newValue, string settingDetail)
            {
                if (string.IsNullOrWhiteSpace(settingDetail))
                {
                    throw new ArgumentException("The provided string is empty");
                }

                var normalized = settingDetail.ToUpper();

                if (normalized == "TRANSFER")
                {
                    ValidateIsOfType<T>(newValue, typeof(ProgressIndicationType));
                    // Stored as the enum's integer value under Transfer, the same form GetValue
                    // reads back and casts.
                    SetRegistryKeyValue<int>(Convert.ToInt32(newValue), "Transfer");
                }
                else
                {
                    ThrowArgumentException(string.Format("Setting Detail: {0} does not exists", settingDetail));
                }
            }
        }

        /// <summary>
        /// Keeps its four values only in fields of this object, starting at the defaults below. No
        /// call here writes them elsewhere, so each new instance starts over; through the shared
        /// SettingProvider they last for the process.
        /// </summary>
        class Hashing : SpecificSettingBase
        {
            private bool m_UseReadHashing = true;
            private bool m_UseWriteHashing = true;
            private bool m_UseDestinationVerification = true;
            private HashTypeEnum m_HashType = HashTypeEnum.XXH64;

            public override T GetValue<T>(string settingDetail)
            {
                if (string.IsNullOrWhiteSpace(settingDetail))
                {
                    throw new ArgumentException("The provided string is empty");
                }

                // Names match case-insensitively, e.g. ReadHashing becomes READHASHING; reads
                // convert the field to T, so HASHTYPE can be asked for as HashTypeEnum or as
                // another type the enum converts to.
                switch (settingDetail.ToUpper())
                {
                    case "READHASHING":
                        return (T)Convert.ChangeType(m_UseReadHashing, typeof(T));

                    case "WRITEHASHING":
                        return (T)Convert.ChangeType(m_UseWriteHashing, typeof(T));

                    case "VERIFICATION":
                        return (T)Convert.ChangeType(m_UseDestinationVerification, typeof(T));

                    case "HASHTYPE":
                        return (T)Convert.ChangeType(m_HashType, typeof(T));

                    default:
                        ThrowArgumentException(string.Format("Setting Detail: {0} does not exists", settingDetail));
                        return (T)Convert.ChangeType(string.Empty, typeof(T));
                }
            }

            public override void SetValue<T>(T newValue, string settingDetail)
            {
                if (string.IsNullOrWhiteSpace(settingDetail))
                {
                    throw new ArgumentException("The provided string is empty");
                }

                switch (settingDetail.ToUpper())
                {
                    case "READHASHING":
                        ValidateIsBoolean<T>(newValue);
                        m_UseReadHashing = Convert.ToBoolean(newValue);
                        break;

                    case "WRITEHASHING":
                        ValidateIsBoolean<T>(newValue);
                        m_UseWriteHashing = Convert.ToBoolean(newValue);
                        break;

                    case "VERIFICATION":
                        ValidateIsBoolean<T>(newValue);
                        m_UseDestinationVerification = Convert.ToBoolean(newValue);
                        break;

                    case "HASHTYPE":
                        ValidateIsEnum<T>(newValue);
                        // After ValidateIsEnum the value is mapped by its integer, so an enum from
                        // another type whose numeric value equals a HashTypeEnum member is taken
                        // as that member.
                        m_HashType = (HashTypeEnum)Convert.ToInt32(newValue);
                        break;

                    default:
                        ThrowArgumentException(string.Format("Setting Detail: {0} does not exists", settingDetail));
                        break;
                }
            }
        }

        class AutoSource : SpecificSettingBase
        {
            public override T GetValue<T>(string settingDetail)
            {
                if (string.IsNullOrWhiteSpace(settingDetail))
                {
                    throw new ArgumentException("The provided string is empty");
                }

                // Unlike the upper-casing settings, this switch is case-sensitive, so enabled
                // falls to the default branch.
                switch (settingDetail)
                {
                    case "Enabled":
                        return GetRegistryValueSpecialization<T>((T)Convert.ChangeType(true, typeof(T)), "Enabled");

                    case "SearchPattern":
                        // The built-in pattern list is semicolon-separated and uses * wildcards,
                        // e.g. A*_*. The same literal appears in SetValue, and both copies must
                        // stay identical for a reset to restore the list a fresh read returns.
                        return GetRegistryValueSpecialization<T>((T)Convert.ChangeType(@"UNTITLED\DCIM;ARRI UDF;A*_*;B*_*;CANON\CLIPS\REEL*", typeof(T)), "SearchPattern");

                    default:
                        ThrowArgumentException(string.Format("Setting Detail: {0} does not exists", settingDetail));
                        return (T)Convert.ChangeType(string.Empty, typeof(T));
                }
            }

            public override void SetValue<T>(T newValue, string settingDetail)
            {
                if (string.IsNullOrWhiteSpace(settingDetail))
                {
                    throw new ArgumentException("The provided string is empty");
                }

                switch (settingDetail)
                {
                    case "Enabled":
                        ValidateIsOfType<T>(newValue, typeof(bool));
                        SetRegistryKeyValue<T>(newValue, "Enabled");

                        // The new Enabled value is stored first. Turning the feature off then
                        // overwrites SearchPattern with the built-in list, so a custom pattern is
                        // lost on disable and not brought back on re-enable.
                        if (!Convert.ToBoolean(newValue)) //Reset setting if disabled
                            SetRegistryKeyValue<string>(@"UNTITLED\DCIM;ARRI UDF;A*_*;B*_*;CANON\CLIPS\REEL*", "SearchPattern");
                        break;

                    case "SearchPattern":
                        ValidateIsOfType<T>(newValue, typeof(string));
                        // The pattern passes through
                        // ReplaceForbiddenFolderCharactersExceptWildCard before storage, so a
                        // later read can return text that differs from what was passed in.
                        SetRegistryKeyValue<string>(Utilities.Formatting.CharacterFormatting.ReplaceForbiddenFolderCharactersExceptWildCard(newValue.ToString()), "SearchPattern");
                        break;

                    default:
                        ThrowArgumentException(string.Format("Setting Detail: {0} does not exists", settingDetail));
                        break;
                }
            }
        }

        class AutoDestinationEnabled : SpecificSettingBase
        {
            /// <summary>
            /// Single-value bool setting: the read passes false converted to T to GetRegistryValue
            /// with no detail name, and T must pass ValidateIsBoolean first.
            /// </summary>
            public override T GetValue<T>()
            {
                this.ValidateIsBoolean<T>();
                return this.GetRegistryValue<T>((T)Convert.ChangeType(false, typeof(T)));
            }

            public override void SetValue<T>(T newValue)
            {
                this.ValidateIsBoolean<T>(newValue);
                this.SetRegistryKeyValue<T>(newValue);
            }
        }

        /// <summary>
        /// Combines fixed connection constants, returned straight from GetValue, with four stored
        /// values: Enabled, ResetChannelCode, and the lazily created ChannelCode and Topic.
        /// </summary>
        class HedgeConnect : SpecificSettingBase
        {
            private const string APP_ID = "YOUR_APP_ID";
            private const string KEY = "YOUR_APP_KEY";
            private const string SECRET = "YOUR_APP_SECRET";
            private const string CLUSTER = "eu";
            private const int CHANNELCODE_LOWERBOUND = 100000;
            private const int CHANNELCODE_UPPERBOUND = 1000000;
            private const string CHANNEL_PREFIX = "presence-hedge-pairing-";
            private const string TOPIC = "Topic";

            public override void SetValue<T>(T newValue, string settingDetail)
            {
                // Forwards any value and detail name unchanged to SetRegistryKeyValue, without the
                // empty-name check GetValue makes. The name must match the key GetValue reads,
                // e.g. Enabled or ResetChannelCode, not the upper-case switch labels.
                SetRegistryKeyValue(newValue, settingDetail);
            }

            public override T GetValue<T>(string settingDetail)
            {
                if (String.IsNullOrWhiteSpace(settingDetail))
                {
                    throw new ArgumentException("The provided string is empty");
                }

                // Case-insensitive, and constants are converted to T, so CHANNELCODELOWERBOUND
                // requested as string gives 100000.
                switch (settingDetail.ToUpper())
                {
                    case "APP_ID":
                        return (T)Convert.ChangeType(APP_ID, typeof(T));

                    case "KEY":
                        return (T)Convert.ChangeType(KEY, typeof(T));

                    case "SECRET":
                        return (T)Convert.ChangeType(SECRET, typeof(T));

                    case "CLUSTER":
                        return (T)Convert.ChangeType(CLUSTER, typeof(T));

                    case "CHANNELCODELOWERBOUND":
                        return (T)Convert.ChangeType(CHANNELCODE_LOWERBOUND, typeof(T));

                    case "CHANNELCODEUPPERBOUND":
                        return (T)Convert.ChangeType(CHANNELCODE_UPPERBOUND, typeof(T));

                    case "CHANNELPREFIX":
                        return (T)Convert.ChangeType(CHANNEL_PREFIX, typeof(T));

                    case "ENABLED":
                        return GetRegistryValueSpecialization<T>((T)Convert.ChangeType(false, typeof(T)), "Enabled");

                    case "RESETCHANNELCODE":
                        return GetRegistryValueSpecialization<T>((T)Convert.ChangeType(false, typeof(T)), "ResetChannelCode");

                    case "CHANNELCODE":
                        // RetrieveChannelCode already yields an int, so this converts that int to
                        // the requested T.
                        return (T)Convert.ChangeType(this.RetrieveChannelCode<T>(), typeof(T));

                    case "TOPIC":
                        return (T)Convert.ChangeType(this.RetrieveTopic<T>(), typeof(T));

                    default:
                        ThrowArgumentException(string.Format("Setting Detail: {0} does not exists", settingDetail));
                        return (T)Convert.ChangeType(string.Empty, typeof(T));
                }
            }

            /// <summary>
            /// The first call stores a code from NumbersHelper.GetRandomNumber with
            /// CHANNELCODE_LOWERBOUND and CHANNELCODE_UPPERBOUND as bounds. Every call then reads
            /// the stored value back, so the code stays the same for as long as the key exists. T
            /// only shapes the read-back before Convert.ToInt32, so it must be a type that converts
            /// to int.
            /// </summary>
            private int RetrieveChannelCode<T>()
            {
                if (!(RegistryKeyExists("ChannelCode")))
                {
                    SetRegistryKeyValue<int>(Utilities.Numbers.NumbersHelper.GetRandomNumber(CHANNELCODE_LOWERBOUND, CHANNELCODE_UPPERBOUND), "ChannelCode");
                }

                return Convert.ToInt32(GetRegistryValueSpecialization<T>((T)Convert.ChangeType(0, typeof(T)), "ChannelCode"));
            }

            private string RetrieveTopic<T>()
            {
                if (!(RegistryKeyExists(TOPIC)))
                {
                    // Guid.ToString gives 36 characters with four hyphens; removing them leaves 32
                    // hex digits. The value is written once and reused on later reads.
                    SetRegistryKeyValue<string>(Guid.NewGuid().ToString().Replace("-", String.Empty), TOPIC);
                }

                return (this.GetRegistryValueSpecialization<T>((T)Convert.ChangeType(string.Empty, typeof(T)), TOPIC)).ToString();
            }
        }

        class MixPanel : SpecificSettingBase
        {
            private const string IDENTIFIER = "Identifier";
            private const string TRANSFERS = "Transfers";

            /// <summary>
            /// Stores any value under the given detail name unchecked. GetValue reads the keys
            /// Transfers and Identifier, so writers should use those exact names.
            /// </summary>
            public override void SetValue<T>(T newValue, string settingDetail)
            {
                SetRegistryKeyValue(newValue, settingDetail);
            }

            public override T GetValue<T>(string settingDetail)
            {
                if (String.IsNullOrWhiteSpace(settingDetail))
                {
                    throw new ArgumentException("The provided string is empty");
                }

                switch (settingDetail.ToUpper())
                {
                    case "TOKEN":
                        // The token is never stored; RetrieveMixPanelToken chooses it again on
                        // each read.
                        return (T)Convert.ChangeType(RetrieveMixPanelToken(), typeof(T));

                    case "TRANSFERS":
                        // Transfers is read with 0 converted to T as the first argument.
                        return GetRegistryValueSpecialization<T>((T)Convert.ChangeType(0, typeof(T)), TRANSFERS);

                    case "IDENTIFIER":
                        return (T)Convert.ChangeType(this.RetrieveRegistryKey<T>(), typeof(T));

                    default:
                        ThrowArgumentException(string.Format("Setting Detail: {0} does not exists", settingDetail));
                        return (T)Convert.ChangeType(string.Empty, typeof(T));
                }
            }

            private static string RetrieveMixPanelToken()
            {
                var mixPanelToken = "YOUR_MIXPANEL_DEV_TOKEN"; //dev key

                // Reads the release type from a new ReleaseType object instead of the shared
                // SettingProvider. BETA and RELEASE select the release token, and any other value
                // keeps the development token.
                var releaseType = new Setting.ReleaseType().GetValue<ReleaseTypeEnum>();

                if (releaseType == ReleaseTypeEnum.BETA || releaseType == ReleaseTypeEnum.RELEASE)
                {
                    mixPanelToken = "YOUR_MIXPANEL_RELEASE_TOKEN"; //release key
                }

                return mixPanelToken;
            }

            private string RetrieveRegistryKey<T>()
            {
                // Unlike HedgeConnect's Topic, the Identifier keeps its hyphens: 36 characters,
                // created once and returned on every later read.
                if (!(RegistryKeyExists(IDENTIFIER)))
                {
                    SpecificSettingBase.m_Logger.Debug("Initial run of application, Gui");
                    SetRegistryKeyValue<string>(Guid.NewGuid().ToString(), IDENTIFIER);
                }

                return (this.GetRegistryValueSpecialization<T>((T)Convert.ChangeType(string.Empty, typeof(T)), IDENTIFIER)).ToString();
            }
        }

        /// <summary>
        /// In-memory I/O tuning values starting at the defaults below. No call here stores them
        /// anywhere, so each new instance starts from these defaults.
        /// </summary>
        class IOParameters : SpecificSettingBase
        {
            private bool m_UseAsyncIORead = true;
            private bool m_UseAsyncIOWrite = true;
            private bool m_UseReadCache = true;
            private bool m_UseWriteCache = true;
            private int m_BufferSize = 1024 * 1024; // 1 MB
            private int m_ThreadConcurrency = 1; // 1 AKA no additional threads
            private bool m_UseAsyncMethods = false; // "false" is for normal copy
            private long m_ProdConsThreshold = 512 * 1024; // 512 KB (a neat number to stretch this tool with)
            private bool m_SetFileLength = false;
            private bool m_FlushImmediately = false;

            public override T GetValue<T>(string settingDetail)
            {
                if (string.IsNullOrWhiteSpace(settingDetail))
                {
                    throw new ArgumentException("The provided string is empty");
                }

                // Names match case-insensitively; BUFFERSIZE requested as long, for example, gives
                // 1048576.
                switch (settingDetail.ToUpper())
                {
                    case "ASYNCIOREAD":
                        return (T)Convert.ChangeType(m_UseAsyncIORead, typeof(T));

                    case "ASYNCIOWRITE":
                        return (T)Convert.ChangeType(m_UseAsyncIOWrite, typeof(T));

                    case "READCACHE":
                        return (T)Convert.ChangeType(m_UseReadCache, typeof(T));

                    case "WRITECACHE":
                        return (T)Convert.ChangeType(m_UseWriteCache, typeof(T));

                    case "BUFFERSIZE":
                        return (T)Convert.ChangeType(m_BufferSize, typeof(T));

                    case "ASYNCMETHODS":
                        return (T)Convert.ChangeType(m_UseAsyncMethods, typeof(T));

                    case "PRODUCERCONSUMERTHRESHOLD":
                        return (T)Convert.ChangeType(m_ProdConsThreshold, typeof(T));

                    case "FILELENGTH":
                        return (T)Convert.ChangeType(m_SetFileLength, typeof(T));

                    case "THREADCONCURRENCY":
                        return (T)Convert.ChangeType(m_ThreadConcurrency, typeof(T));

                    case "FLUSHIMMEDIATELY":
                        return (T)Convert.ChangeType(m_FlushImmediately, typeof(T));

                    default:
                        ThrowArgumentException(string.Format("Setting Detail: {0} does not exists", settingDetail));
                        return (T)Convert.ChangeType(string.Empty, typeof(T));
                }
            }

            public override void SetValue<T>(T newValue, string settingDetail)
            {
                if (string.IsNullOrWhiteSpace(settingDetail))
                {
                    throw new ArgumentException("The provided string is empty");
                }

                switch (settingDetail.ToUpper())
                {
                    case "ASYNCIOREAD":
                        // The first four flags are checked with ValidateIsBoolean and the rest
                        // with ValidateIsOfType against an explicit type. Each check runs before
                        // its field is assigned.
                        ValidateIsBoolean<T>(newValue);
                        m_UseAsyncIORead = Convert.ToBoolean(newValue);
                        break;

                    case "ASYNCIOWRITE":
                        ValidateIsBoolean<T>(newValue);
                        m_UseAsyncIOWrite = Convert.ToBoolean(newValue);
                        break;

                    case "READCACHE":
                        ValidateIsBoolean<T>(newValue);
                        m_UseReadCache = Convert.ToBoolean(newValue);
                        break;

                    case "WRITECACHE":
                        ValidateIsBoolean<T>(newValue);
                        m_UseWriteCache = Convert.ToBoolean(newValue);
                        break;

                    case "BUFFERSIZE":
                        ValidateIsOfType<T>(newValue, typeof(int));
                        m_BufferSize = Convert.ToInt32(newValue);
                        break;

                    case "ASYNCMETHODS":
                        ValidateIsOfType<T>(newValue, typeof(bool));
                        m_UseAsyncMethods = Convert.ToBoolean(newValue);
                        break;

                    case "PRODUCERCONSUMERTHRESHOLD":
                        // Checked against long to match the long field, while BUFFERSIZE and
                        // THREADCONCURRENCY are checked against int.
                        ValidateIsOfType<T>(newValue, typeof(long));
                        m_ProdConsThreshold = Convert.ToInt64(newValue);
                        break;

                    case "FILELENGTH":
                        ValidateIsOfType<T>(newValue, typeof(bool));
                        m_SetFileLength = Convert.ToBoolean(newValue);
                        break;

                    case "THREADCONCURRENCY":
                        ValidateIsOfType<T>(newValue, typeof(int));
                        m_ThreadConcurrency = Convert.ToInt32(newValue);
                        break;

                    case "FLUSHIMMEDIATELY":
                        ValidateIsOfType<T>(newValue, typeof(bool));
                        m_FlushImmediately = Convert.ToBoolean(newValue);
                        break;

                    default:
                        ThrowArgumentException(string.Format("Setting Detail: {0} does not exists", settingDetail));
                        break;
                }
            }
        }

        class BetaUpdatesEnabled : SpecificSettingBase
        {
            /// <summary>
            /// Same shape as AutoDestinationEnabled: false converted to T is passed to
            /// GetRegistryValue with no detail name, and writes must pass ValidateIsBoolean.
            /// </summary>
            public override T GetValue<T>()
            {
                this.ValidateIsBoolean<T>();
                return this.GetRegistryValue<T>((T)Convert.ChangeType(false, typeof(T)));
            }

            public override void SetValue<T>(T newValue)
            {
                this.ValidateIsBoolean<T>(newValue);
                this.SetRegistryKeyValue<T>(newValue);
            }
        }

    }
}
