/*
 * Names the hash algorithms that a value can be tagged with.
 */
namespace IBusinessLogic.Types {
    public enum HashTypeEnum {

        /// <summary>
        /// UNKNOWN is zero, so an unset HashTypeEnum reads as UNKNOWN.
        /// </summary>
        UNKNOWN,
        MD5,
        SHA1,
        XXH64
    }
}
