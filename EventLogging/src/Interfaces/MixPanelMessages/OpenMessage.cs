/*
 * Application-open event message; ApplicationOpen does not set its two extra properties.
 */
using log4net;
using Mixpanel;

namespace EventLogging.Interfaces.MixPanelMessages
{
    class OpenMessage : MessageBase
    {
        public OpenMessage()
        {
        }

        public string DownloadWeek { get; set; }
        public string DownloadReference { get; set; }
    }
}
