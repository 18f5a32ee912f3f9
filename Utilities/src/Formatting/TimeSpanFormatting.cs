using System;

namespace Utilities.Formatting
{
    public static class TimeSpanFormatting
    {
        /// <summary>
        /// "hh:mm:ss", with the days in front when there are any.
        /// </summary>
        public static string ToFormattedString(this TimeSpan timeSpan)
        {
            return timeSpan.Days > 0 ? timeSpan.ToString(@"d\.hh\:mm\:ss") : timeSpan.ToString(@"hh\:mm\:ss");
        }
    }
}
