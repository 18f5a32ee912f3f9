/*
 * Maps the platform and version numbers of Environment.OSVersion to an OSVersion value, giving
 * UNKNOWN for anything no case matches.
 */
using System;

namespace Utilities.OperatingSystem
{
    public static class OSVersionInfo
    {
        /// <summary>
        /// The Windows version this runs on, from Environment.OSVersion; any other platform gives UNKNOWN.
        /// </summary>
        public static OSVersion GetOSVersion()
        {
            var os = Environment.OSVersion;
            var version = os.Version;
            switch (os.Platform)
            {
                case PlatformID.WinCE:
                    return OSVersion.WINCE;

                case PlatformID.Win32S:
                    return OSVersion.WIN31;

                case PlatformID.Win32Windows:
                    // Versions on this platform are told apart by the minor number alone.
                    if (version.Minor == 0) return OSVersion.WIN95;
                    if (version.Minor == 10) return OSVersion.WIN98;
                    if (version.Minor == 90) return OSVersion.WINME;
                    break;

                case PlatformID.Win32NT:
                    // Major times 100 plus Minor packs both into one key: 6.1 gives 601 and 10.0
                    // gives 1000.
                    switch (version.Major * 100 + version.Minor)
                    {
                        case 351: return OSVersion.NT351;
                        case 400: return OSVersion.NT40;
                        case 500: return OSVersion.WIN2000;
                        case 501: return OSVersion.WINXP;
                        case 502: return OSVersion.WIN2003;
                        case 600: return OSVersion.VISTA_WIN2008SERVER;
                        case 601: return OSVersion.WIN7_WIN2008SERVER_R2;
                        case 602: return OSVersion.WIN8_WIN2012SERVER;
                        case 603: return OSVersion.WIN81_WIN2012SERVER_R2;
                        case 1000: return OSVersion.WIN10;
                    }
                    break;
            }

            // Reached for the Unix, MacOSX and Xbox platforms, and for Windows versions no case
            // lists, such as 6.4.
            return OSVersion.UNKNOWN;
        }
    }
}
