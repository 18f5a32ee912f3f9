/*
 * Properties of the exception event: the message, the exception's HResult as error number, and the
 * stack trace.
 */
using Mixpanel;

namespace EventLogging.Interfaces.MixPanelMessages
{
    class ExceptionOccured : MessageBase
    {
        [MixpanelName("Error Message")]
        public string ErrorMessage { get; set; }
        [MixpanelName("Error Number")]
        public int ErrorNumber { get; set; }
        [MixpanelName("Stack Trace")]
        public string StackTrace { get; set; }
    }
}
