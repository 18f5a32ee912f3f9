/*
 * Lists hash kinds, with UNKNOWN first as the default value.
 */
namespace HedgeSettings.Interfaces
{
    public enum HashTypeEnum
    {
        UNKNOWN,
        MD5,
        SHA1,
        XXH64
    };
}
