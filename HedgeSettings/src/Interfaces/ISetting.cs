/*
 * Contract for a plan-typed group of named settings, each fetched by its name through GetSetting.
 */
using System.Collections.Generic;

namespace HedgeSettings.Interfaces
{
    public interface ISetting
    {
        #region Properties
        PlanTypeEnum PlanType { get; set; }
        IReadOnlyList<ISpecificSetting> HedgeSettings { get; }
        #endregion

        ISpecificSetting GetSetting(string settingName);
    }
}
