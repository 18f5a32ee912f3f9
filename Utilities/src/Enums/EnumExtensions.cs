/*
 * Adds a reflection lookup of an enum member's display text.
 */
using System;
using System.ComponentModel;
using System.Linq;

namespace Utilities.Enums
{
    public static class EnumExtensions
    {
        /// <summary>
        /// The text of the member's [Description], else its name.
        /// </summary>
        public static string GetEnumDescription(this Enum value)
        {
            // A value with no single named member, such as combined flags or an undefined number,
            // has no matching field, so field is null and the ToString text is returned.
            var field = value.GetType().GetField(value.ToString());
            var description = field?.GetCustomAttributes(typeof(DescriptionAttribute), false).Cast<DescriptionAttribute>().FirstOrDefault();
            return description != null ? description.Description : value.ToString();
        }
    }
}
