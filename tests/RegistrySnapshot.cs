using System;
using System.Collections.Generic;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Keeps the user's settings as they were: takes the values under the project's registry key when a test
    /// starts and puts them back when it ends. The install identifier, once made, stays: the program keeps it for
    /// good, and the analytics super properties read it only once per process.
    /// </summary>
    public class RegistrySnapshot : IDisposable
    {
        private const string KEY = @"Software\Hedge";
        private const string INSTALL_IDENTIFIER = "MixPanelIdentifier";
        private readonly Dictionary<string, Tuple<object, RegistryValueKind>> m_Values = new Dictionary<string, Tuple<object, RegistryValueKind>>();

        public RegistrySnapshot()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(KEY))
            {
                if (key == null)
                    return;
                foreach (var name in key.GetValueNames())
                    m_Values[name] = Tuple.Create(key.GetValue(name), key.GetValueKind(name));
            }
        }

        public void Delete(string valueName)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(KEY))
                key.DeleteValue(valueName, false);
        }

        public void Dispose()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(KEY))
            {
                foreach (var name in key.GetValueNames())
                    if (!m_Values.ContainsKey(name) && name != INSTALL_IDENTIFIER)
                        key.DeleteValue(name, false);
                foreach (var value in m_Values)
                    key.SetValue(value.Key, value.Value.Item1, value.Value.Item2);
            }
        }
    }
}
