/*
 * Ways progress may be shown: bytes copied, speed, or ETA.
 */
namespace HedgeSettings.Interfaces
{
    public enum ProgressIndicationType
    {
        BYTESCOPIED,
        SPEED,
        ETA
    }
}
