/*
 * Release stages, ordered from alpha to beta to full release.
 */
namespace HedgeSettings.Interfaces
{
    public enum ReleaseTypeEnum
    {
        ALPHA,
        BETA,
        RELEASE
    }
}
