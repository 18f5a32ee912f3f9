using System.ComponentModel;

namespace ExecutionLogging.Interfaces
{
    /// <summary>
    /// Description holds the display text. Values rise from 0 for success to 2 for failure.
    /// </summary>
    internal enum ReportStatus
    {
        [Description("Success")]
        SUCCESS = 0,

        [Description("Completed with warnings")]
        WARNINGS = 1,

        [Description("Failed")]
        FAILED = 2
    }
}
