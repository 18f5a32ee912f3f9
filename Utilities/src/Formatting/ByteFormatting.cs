/*
 * Formats byte counts as Explorer-style text in the invariant culture, so the decimal separator is
 * a point.
 */
using System.Globalization;

namespace Utilities.Formatting
{
    public static class ByteFormatting
    {
        private static readonly string[] m_Units = { "bytes", "KB", "MB", "GB", "TB", "PB" };

        /// <summary>
        /// A size the way Explorer shows it: "512 bytes", "1.5 MB".
        /// </summary>
        public static string FormatAsExplorerFileSize(this long bytes)
        {
            double size = bytes;
            int unit = 0;
            // Divides by 1024 until below 1024 or at PB; 1572864 becomes 1536 KB, then 1.5 MB. Abs
            // lets negative sizes scale too.
            while (System.Math.Abs(size) >= 1024 && unit < m_Units.Length - 1)
            {
                size /= 1024;
                unit++;
            }

            // Below 1024 the exact integer is printed; above it at most one decimal, such as "1.5
            // MB" or "2 GB".
            return unit == 0
                ? string.Format(CultureInfo.InvariantCulture, "{0} {1}", bytes, m_Units[0])
                : string.Format(CultureInfo.InvariantCulture, "{0:0.#} {1}", size, m_Units[unit]);
        }
    }
}
