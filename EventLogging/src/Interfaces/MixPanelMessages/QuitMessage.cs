/*
 * Quit event message with an import count and a fixed accepted flag.
 */
using log4net;
using Mixpanel;

namespace EventLogging.Interfaces.MixPanelMessages
{
    class QuitMessage : MessageBase
    {
        public int TotalNumberOfImports { get; private set; }
        public bool EulaAccepted { get { return true; } }
    }
}
