/*
 * Checks the shared settings singleton: case-insensitive lookup of the registered settings, typed
 * reads and writes addressed by an optional detail name, which values reach the registry and which
 * stay in memory, the one-shot FirstRun flag, the exceptions for bad names, details and types, and
 * search-pattern cleanup and reset. Each test gets its own RegistrySnapshot, and xUnit disposes it
 * after that test. Every test reads the same SettingProvider.Instance, so a value one test writes
 * into memory is still there for the next test.
 */
using System;
using HedgeConnect.PusherClient;
using HedgeSettings;
using HedgeSettings.Interfaces;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    public class SettingsTests : IDisposable
    {
        /// <summary>
        /// Assertions read this key directly with Registry.GetValue to see which settings were
        /// written to the registry.
        /// </summary>
        private const string KEY = @"HKEY_CURRENT_USER\Software\Hedge";
        private readonly RegistrySnapshot m_Snapshot = new RegistrySnapshot();
        private static SettingProvider Settings => SettingProvider.Instance;

        public void Dispose() => m_Snapshot.Dispose();

        [Fact]
        public void RegisteredSettingsAreKeptInTheRegistryOrInMemory()
        {
            // Each name is looked up in lower case and must come back with its registered casing,
            // so setting names are matched regardless of case.
            foreach (var name in new[] { "CurrentLanguage", "LogEnabled", "NotificationEnabled", "BetaUpdatesEnabled", "AutoSource", "ReleaseType",
                "FirstRun", "MixPanel", "IOParameters", "Hashing", "AutoDestinationEnabled", "ProgressIndication", "ALVARIO", "HedgeConnect" })
                Assert.Equal(name, Settings.GetSetting(name.ToLower()).SettingName);

            Settings.GetSetting("LogEnabled").SetValue(false);
            Settings.GetSetting("AutoSource").SetValue(true, "Enabled");
            Settings.GetSetting("AutoSource").SetValue(@"CARD\DCIM;B*", "SearchPattern");
            Settings.GetSetting("AutoDestinationEnabled").SetValue(true);
            Settings.GetSetting("ALVARIO").SetValue(true, "AutoSourceEnabled");
            Settings.GetSetting("MixPanel").SetValue(7, "Transfers");

            Assert.False(Settings.GetSetting("LogEnabled").GetValue<bool>());
            Assert.True(Settings.GetSetting("AutoSource").GetValue<bool>("Enabled"));
            Assert.Equal(@"CARD\DCIM;B*", Settings.GetSetting("AutoSource").GetValue<string>("SearchPattern"));
            Assert.True(Settings.GetSetting("AutoDestinationEnabled").GetValue<bool>());
            Assert.True(Settings.GetSetting("ALVARIO").GetValue<bool>("AutoSourceEnabled"));
            Assert.Equal(7, Settings.GetSetting("MixPanel").GetValue<int>("Transfers"));
            // A registry value name is the setting name joined to the detail name, so AutoSource
            // plus SearchPattern gives AutoSourceSearchPattern. A false bool is stored as the
            // number 0.
            Assert.Equal(0, Registry.GetValue(KEY, "LogEnabled", null));
            Assert.Equal(@"CARD\DCIM;B*", Registry.GetValue(KEY, "AutoSourceSearchPattern", null));
            Assert.Equal(7, Registry.GetValue(KEY, "MixPanelTransfers", null));

            // Hashing and IOParameters are kept only in memory: the reads succeed, but the check
            // below finds no registry value for either.
            Settings.GetSetting("Hashing").SetValue(HashTypeEnum.MD5, "HashType");
            Settings.GetSetting("IOParameters").SetValue(4096, "BufferSize");
            Assert.Equal(HashTypeEnum.MD5, Settings.GetSetting("Hashing").GetValue<HashTypeEnum>("HashType"));
            // The detail is passed as bufferSize here and still matches the BufferSize written
            // above.
            Assert.Equal(4096, Settings.GetSetting("IOParameters").GetValue<int>("bufferSize"));
            Assert.False(RegistryHas("HashingHashType") || RegistryHas("IOParametersBufferSize"));
            // Writes XXH64 and 1048576 (1024 * 1024) back, because in-memory values stay in the
            // singleton and would otherwise carry over into later tests.
            Settings.GetSetting("Hashing").SetValue(HashTypeEnum.XXH64, "HashType");
            Settings.GetSetting("IOParameters").SetValue(1024 * 1024, "BufferSize");

            // ChannelCode is a six-digit number, and it must read the same on a second call.
            var code = Settings.GetSetting("HedgeConnect").GetValue<int>("ChannelCode");
            Assert.InRange(code, 100000, 999999);
            Assert.Equal(code, Settings.GetSetting("HedgeConnect").GetValue<int>("ChannelCode"));

            Assert.Equal(ReleaseTypeEnum.RELEASE, Settings.AppReleaseType);
            Assert.NotNull(Settings.ApplicationVersion);
            Assert.NotEqual(Utilities.OperatingSystem.OSVersion.NOT_SET, Settings.OSVersion);
            Assert.EndsWith("Hedge", Settings.AppDataPath);
        }

        private static bool RegistryHas(string valueName) => Registry.GetValue(KEY, valueName, null) != null;

        [Fact]
        public void FirstRunIsTrueExactlyOnce()
        {
            // With the stored value deleted, the first read reports true and every later read
            // reports false. Writing the setting is not allowed.
            m_Snapshot.Delete("FirstRun");
            Assert.True(Settings.GetSetting("FirstRun").GetValue<bool>());
            Assert.False(Settings.GetSetting("FirstRun").GetValue<bool>());
            Assert.Throws<NotImplementedException>(() => Settings.GetSetting("FirstRun").SetValue(true));
        }

        [Fact]
        public void NamesDetailsAndTypesAreChecked()
        {
            // Unknown, blank or empty names and details raise ArgumentException. A value of the
            // wrong type raises NotSupportedException, even 5L for an int detail. A detail on a
            // setting without details raises NotImplementedException.
            Assert.Throws<ArgumentException>(() => Settings.GetSetting("NoSuchSetting"));
            Assert.Throws<ArgumentException>(() => Settings.GetSetting(" "));
            Assert.Throws<ArgumentException>(() => Settings.GetSetting("Hashing").GetValue<bool>(""));
            Assert.Throws<ArgumentException>(() => Settings.GetSetting("ALVARIO").GetValue<bool>("alvarioenabled"));
            Assert.Throws<NotSupportedException>(() => Settings.GetSetting("LogEnabled").GetValue<string>());
            Assert.Throws<NotSupportedException>(() => Settings.GetSetting("AutoSource").SetValue("yes", "Enabled"));
            Assert.Throws<NotSupportedException>(() => Settings.GetSetting("IOParameters").SetValue(5L, "BufferSize"));
            Assert.Throws<NotImplementedException>(() => Settings.GetSetting("LogEnabled").GetValue<bool>("detail"));
        }

        [Fact]
        public void SearchPatternIsSanitisedAndResetWhenAutoSourceIsDisabled()
        {
            var autoSource = Settings.GetSetting("AutoSource");
            // Each of : < > | and / becomes _, while \ ? * and ; are kept. For example,
            // A:B<C>|D\RE?L*;X/Y gives A_B_C__D\RE?L*;X_Y.
            autoSource.SetValue(@"A:B<C>|D\RE?L*;X/Y", "SearchPattern");
            Assert.Equal(@"A_B_C__D\RE?L*;X_Y", autoSource.GetValue<string>("SearchPattern"));

            // Turning AutoSource off replaces any custom pattern with this fixed list.
            autoSource.SetValue(false, "Enabled");
            Assert.Equal(@"UNTITLED\DCIM;ARRI UDF;A*_*;B*_*;CANON\CLIPS\REEL*", autoSource.GetValue<string>("SearchPattern"));
        }

        [Fact]
        public void PrivateChannelKeepsNameAndConnection()
        {
            // The channel must keep its name and the same Pusher instance it was given.
            var pusher = new Pusher();
            var channel = new PrivateChannel("private-hedge", pusher);
            Assert.Equal("private-hedge", channel.Name);
            Assert.Same(pusher, channel.Pusher);
        }
    }
}
