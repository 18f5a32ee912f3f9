/*
 * Base for every event message, adding a build type and a session start date.
 */
using System;
using Mixpanel;

namespace EventLogging.Interfaces.MixPanelMessages
{
    enum BuildType
    {
        Debug,
        Release
    }
    abstract class MessageBase
    {
        protected MessageBase()
        {
            // Build is set only here, so every message reports Release.
            Build = BuildType.Release.ToString();
        }

        /// <summary>
        /// Static, so all messages share it; it is set on the first read of Creation in the process
        /// and returned unchanged after that.
        /// </summary>
        private static DateTime? m_InitialCreation = null;

        /// <summary>
        /// type of build using on the host
        /// </summary>
        [MixpanelName("Build Type")]
        public string Build { get; private set; }

        /// <summary>
        /// Time of the first send
        /// </summary>
        [MixpanelName("Session Start Date")]
        public DateTime Creation
        {
            get
            {
                if (!m_InitialCreation.HasValue)
                {
                    m_InitialCreation = DateTime.Now;
                }
                return m_InitialCreation.Value;
            }
        }
    }
}
