namespace Utilities.HardwareInformation
{
    /// <summary>
    /// Access type type for STORAGE_DEVICE_NUMBER struct.
    /// </summary>
    public enum AccessType : int
    {
        /// <summary>
        /// Unknown access
        /// </summary>
        UNKNOWN = 0,

        /// <summary>
        /// Read-only access
        /// </summary>
        READ = 1,

        /// <summary>
        /// Write-only access
        /// </summary>
        WRITE = 2,

        /// <summary>
        /// Read/write access
        /// </summary>
        READWRITE = 3,

        /// <summary>
        /// Access for Optical Storage type devices
        /// </summary>
        WRITEONCE = 4,
    }
}
