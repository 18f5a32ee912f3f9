/*
 * Contract for one named setting, read or written as a caller-chosen type, optionally per detail
 * key.
 */
namespace HedgeSettings.Interfaces
{
    public interface ISpecificSetting
    {
        #region Properties
        string SettingName { get; }
        #endregion

        T GetValue<T>();
        T GetValue<T>(string settingDetail);

        void SetValue<T>(T newValue);
        void SetValue<T>(T newValue, string settingDetail);
    }
}
