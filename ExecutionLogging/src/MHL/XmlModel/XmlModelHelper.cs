using System;

namespace ExecutionLogging.MHL.XmlModel
{
	public static class XmlmodelHelper
	{
        /// <summary>
        /// Uses the "s" pattern yyyy-MM-ddTHH:mm:ss with no offset. The value is not converted to
        /// UTC.
        /// </summary>
        public static string UniversalSortableDateTime(this DateTime theValue)
        {
            return string.Format("{0:s}", theValue);
        }
	}
}
