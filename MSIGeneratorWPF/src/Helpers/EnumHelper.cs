/*
 * Gives an enum value's display text by reflection: the [Description] on its field, else its name.
 */
using System;
using System.ComponentModel;
using System.Linq;

namespace MSIGeneratorWPF.Helpers
{
    public static class EnumHelper
    {
        /// <summary>The text of the value's [Description], else its name.</summary>
        public static string GetEnumDescription(this Enum value)
        {
            // An undefined value (ToString gives a number) has no field, so field is null and the
            // value's name is returned.
            var field = value.GetType().GetField(value.ToString());
            var description = field?.GetCustomAttributes(typeof(DescriptionAttribute), false).Cast<DescriptionAttribute>().FirstOrDefault();
            return description?.Description ?? value.ToString();
        }
    }
}
