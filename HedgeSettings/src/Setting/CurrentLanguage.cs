/*
 * Persists a string registry value named CurrentLanguage, read with an empty-string fallback.
 */
using HedgeSettings.Interfaces;
using System;

namespace HedgeSettings.Setting
{
    class CurrentLanguage: SpecificSettingBase
    {
        public override T GetValue<T>()
        {
            ValidateIsString<T>();
            // Validation admits only string, so converting the empty default to T cannot fail.
            return GetRegistryValue<T>((T)Convert.ChangeType(string.Empty, typeof(T)));
        }

        public override void SetValue<T>(T newValue)
        {

            ValidateIsString<T>(newValue);
            SetRegistryKeyValue<T>(newValue);
        }
    }
}
