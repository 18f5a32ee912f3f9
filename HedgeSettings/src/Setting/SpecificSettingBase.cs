/*
 * Base for settings that keep their values in the registry under HKEY_CURRENT_USER\Software\Hedge,
 * using the subclass name, plus an optional specialization suffix, as the value name. Subclasses
 * override the accessors they support, call a Validate helper to pin T, then use the registry
 * helpers; accessors left unoverridden throw NotImplementedException. bool and int are written as
 * DWord and string as String, and reads convert the stored object back to T.
 */
using HedgeSettings.Interfaces;
using Microsoft.Win32;
using System;

namespace HedgeSettings.Setting
{
    public abstract class SpecificSettingBase : ISpecificSetting
    {
        #region Properties
        /// <summary>
        /// The logger is named after SpecificSettingBase, because this static initializer's
        /// declaring type is the base, and all subclasses share it.
        /// </summary>
        protected static readonly log4net.ILog m_Logger = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Full path including the hive, as Registry.GetValue and SetValue require.
        /// </summary>
        private const string m_RegistryKey = @"HKEY_CURRENT_USER\Software\Hedge";
        #endregion

        public string SettingName
        {
            get
            {
                // Runtime type name, so each subclass gets its own value name, e.g. LogEnabled.
                return  GetType().Name;
            }
        }
        
        public virtual T GetValue<T>()
        {
            throw new NotImplementedException("This Setting does not support retrieval of a single value");
        }

        public virtual T GetValue<T>(string settingDetail)
        {
            throw new NotImplementedException("This Setting does not support retrieval of a multiple values");
        }

        public virtual void SetValue<T>(T newValue)
        {
            throw new NotImplementedException("This value cannot be set");
        }

        public virtual void SetValue<T>(T newValue, string settingDetail)
        {
            throw new NotImplementedException("This value cannot be set");
        }

        protected T GetRegistryValue<T>(T defaultValue)
        {
            return GetRegistryValueSpecialization<T>(defaultValue, string.Empty);
        }

        protected T GetRegistryValueSpecialization<T>(T defaultValue, string specialization)
        {
            // Registry.GetValue returns defaultValue for a missing value but null for a missing
            // key, which ?? covers. A DWord 1 comes back as int 1, which ChangeType turns into
            // true for bool.
            return (T)Convert.ChangeType(Registry.GetValue(m_RegistryKey, SettingName + specialization, defaultValue) ?? defaultValue, typeof(T));
        }

        protected bool RegistryKeyExists()
        {
            return RegistryKeyExists(string.Empty);
        }

        protected bool RegistryKeyExists(string specialization)
        {
            // A null default makes a missing value and a missing key both read as null, giving
            // false.
            return Registry.GetValue(m_RegistryKey, SettingName + specialization, null) != null;
        }


        protected void SetRegistryKeyValue<T>(T registryValue)
        {
            SetRegistryKeyValue<T>(registryValue, string.Empty);
        }

        protected void SetRegistryKeyValue<T>(T registryValue, string specialization)
        {
            string settingNameWithSpecialization = SettingName + specialization;

            // Registry.SetValue converts a bool to an int for a DWord, so true is stored as 1.
            if (typeof(T).Equals(typeof(bool)) || typeof(T).Equals(typeof(int)))
            {
                m_Logger.Debug(string.Format("Updating {0} to value {1}", settingNameWithSpecialization, registryValue));
                Registry.SetValue(m_RegistryKey,
                     settingNameWithSpecialization,
                     registryValue,
                     RegistryValueKind.DWord);

            }
            else if(typeof(T).Equals(typeof(string)))
            {
                m_Logger.Debug(string.Format("Updating {0} to value {1}", settingNameWithSpecialization, registryValue));

                Registry.SetValue(m_RegistryKey,
                    settingNameWithSpecialization,
                    registryValue,
                    RegistryValueKind.String);
            }
            else
            {
                // Other types, such as enums or double, are refused before the registry is
                // touched.
                throw new NotSupportedException(string.Format("This setting does not support type: {0}", typeof(T)));
            }
       }

        /// <summary>
        /// A null argument therefore raises ArgumentNullException before the type check can raise
        /// NotSupportedException.
        /// </summary>
        protected void ValidateIsBoolean<T>(T genericType)
        {
            ValidateNotNull<T>(genericType);
            ValidateIsBoolean<T>();
        }

        protected void ValidateIsBoolean<T>()
        {
            // Exact type match, so bool? is rejected as well.
            if (!typeof(T).Equals(typeof(bool)))
            {
                throw new NotSupportedException("This setting does not support Boolean");
            }
        }

        protected void ValidateIsString<T>()
        {
            if (!typeof(T).Equals(typeof(string)))
            {
                throw new NotSupportedException("This setting does not support String");
            }
        }

        protected void ValidateIsString<T>(T genericType)
        {
            ValidateNotNull<T>(genericType);
            ValidateIsString<T>();
        }

        /// <summary>
        /// T is checked separately from the detail key; null or whitespace-only keys such as " "
        /// throw.
        /// </summary>
        protected void ValidateIsStringAndNotNullOrEmpty<T>(string detail)
        {
            ValidateIsString<T>();
            if (string.IsNullOrWhiteSpace(detail))
            {
                throw new ArgumentException("The provided string is empty");
            }
        }

        protected void ThrowArgumentException(string message)
        {
            throw new ArgumentException(message);
        }

        /// <summary>
        /// For a non-nullable value-type T this is always false, so only reference types or
        /// nullables can throw.
        /// </summary>
        protected void ValidateNotNull<T>(T genericType)
        {
            if (genericType == null)
            {
                throw new ArgumentNullException(nameof(genericType), "The provided type is null");
            }
        }

        /// <summary>
        /// Checks typeof(T): ReleaseTypeEnum passes, int fails.
        /// </summary>
        protected void ValidateIsEnum<T>(T genericType)
        {
            if (!typeof(T).IsEnum)
            {
                throw new NotSupportedException("This setting does not support Enum");
            }
        }

        protected void ValidateIsOfType<T>(T genericType, Type type)
        {
            // Exact match: a subclass or implementer of the given type is rejected.
            if (typeof(T) != type)
            {
                throw new NotSupportedException(string.Format("This setting does not support Type '{0}'", type.ToString()));
            }
        }
    }
}
