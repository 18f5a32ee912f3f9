using System;
using System.ComponentModel;

namespace Utilities.OperatingSystem
{
    /// <summary>
    /// Windows Operating System Versions
    /// </summary>
    public enum OSVersion
    {
        /// <summary>
        /// Not Set
        /// </summary>
        NOT_SET,

        /// <summary>
        /// Unknown Windows Version
        /// </summary>
        [Description("Unknown version")]
        UNKNOWN,

        /// <summary>
        /// Windows CE
        /// </summary>
        [Description("Windows CE")]
        WINCE,

        /// <summary>
        /// Windows 3.1
        /// </summary>
        [Description("Windows 3.1")]
        WIN31,

        /// <summary>
        /// Windows 95
        /// </summary>
        [Description("Windows 95")]
        WIN95,

        /// <summary>
        /// Windows 98
        /// </summary>
        [Description("Windows 98")]
        WIN98,

        /// <summary>
        /// Windows ME
        /// </summary>
        [Description("Windows ME")]
        WINME,

        /// <summary>
        /// Windows NT 3.51
        /// </summary>
        [Description("Windows NT 3.51")]
        NT351,

        /// <summary>
        /// Windows NT 4.0
        /// </summary>
        [Description("Windows NT 4.0")]
        NT40,

        /// <summary>
        /// Windows 2000
        /// </summary>
        [Description("Windows 2000")]
        WIN2000,

        /// <summary>
        /// Windows XP
        /// </summary>
        [Description("Windows XP")]
        WINXP,

        /// <summary>
        /// Windows .NET Server 2003
        /// </summary>
        [Description("Windows 2003")]
        WIN2003,

        /// <summary>
        /// Windows Vista | Windows Server 2008
        /// </summary>
        [Description("Windows Vista / Windows 2008 Server")]
        VISTA_WIN2008SERVER,

        /// <summary>
        /// Windows 7 | Windows Server 2008 R2
        /// </summary>
        [Description("Windows 7 / Windows 2008 Server R2")]
        WIN7_WIN2008SERVER_R2,

        /// <summary>
        /// Windows 8 | Windows Server 2012
        /// </summary>
        [Description("Windows 8 / Windows 2012 Server")]
        WIN8_WIN2012SERVER,

        /// <summary>
        /// Windows 8.1 | Windows Server 2012 R2
        /// </summary>
        [Description("Windows 8.1 / Windows 2012 Server R2")]
        WIN81_WIN2012SERVER_R2,

        /// <summary>
        /// Windows 10
        /// </summary>
        [Description("Windows 10")]
        WIN10,
    }
}
