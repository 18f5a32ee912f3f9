/*
 * Picks the running program's assembly once and exposes its version and file location. Both
 * properties share one lazily filled field, so whichever is read first runs GetAssembly and the
 * other reuses that result.
 */
using System;
using System.Reflection;

namespace HedgeSettings
{
    static class ApplicationInfo
    {
        private static readonly log4net.ILog m_Logger = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Stays null until either property is first read, then holds the chosen assembly for the
        /// rest of the process.
        /// </summary>
        private static Assembly m_Assembly = null;

        public static Version ApplicationVersion
        {
            get
            {
                if (m_Assembly == null)
                    m_Assembly = GetAssembly();

                return m_Assembly.GetName().Version;
            }
        }

        public static string ApplicationLocation
        {
            get
            {
                if (m_Assembly == null)
                    m_Assembly = GetAssembly();

                return m_Assembly.Location;
            }
        }

        private static Assembly GetAssembly()
        {
            Assembly assemblyInformation = null;
            // The entry assembly is preferred; it is null when the process was started from
            // unmanaged code, so the executing assembly and then the calling one serve as
            // fallbacks.
            if (Assembly.GetEntryAssembly() != null)
            {
                assemblyInformation = Assembly.GetEntryAssembly();
            }
            else if (Assembly.GetExecutingAssembly() != null)
            {
                assemblyInformation = Assembly.GetExecutingAssembly();
            }
            else
            {
                assemblyInformation = Assembly.GetCallingAssembly();
            }

            m_Logger.DebugFormat(string.Format("Using Assembly: {0} for version information", (assemblyInformation.GetName().ToString())));

            return assemblyInformation;
        }
    }
}
