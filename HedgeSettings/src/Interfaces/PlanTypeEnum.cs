/*
 * Plan states: trial or license, each with an expired variant.
 */
namespace HedgeSettings.Interfaces
{
    public enum PlanTypeEnum
    {
        TRIAL,
        TRIALEXPIRED,
        LICENSE,
        LICENSEEXPIRED
    };
}
