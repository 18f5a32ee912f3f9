/*
 * Persists a boolean registry value named LogEnabled as a DWord, defaulting to true when absent.
 */
using HedgeSettings.Interfaces;
using System;

namespace HedgeSettings.Setting
{
    class LogEnabled: SpecificSettingBase
    {
        public override T GetValue<T>()
        {
            ValidateIsBoolean<T>();
            return GetRegistryValue<T>((T)Convert.ChangeType(true, typeof(T)));
        }

        public override void SetValue<T>(T newValue)
        {

            // Rejects any T other than bool before anything is written.
            ValidateIsBoolean<T>(newValue);
            SetRegistryKeyValue<T>(newValue);
        }
    }
}
