using System;
using System.ComponentModel;

namespace Core.Shared.Utilities.Extensions
{
    /// <summary>
    /// Provides extension methods for the <see cref="System.Enum" /> class.
    /// </summary>
    public static class EnumExtensions
    {
        /// <summary>
        /// Returns the string representation of the <see cref="DescriptionAttribute" />.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        public static string GetDescription(this Enum value)
        {
            // The attribute is read from the enum field whose name matches the value.
            var description = (DescriptionAttribute[])value.GetType().GetField(value.ToString())
                .GetCustomAttributes(typeof(DescriptionAttribute), false);

            // Without a DescriptionAttribute the member name is used.
            return description.Length == 0 ? value.ToString() : description[0].Description;
        }

        /// <summary>
        /// Checks whether the value is part of the enum.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="enumType">Type of the enum.</param>
        /// <returns></returns>
        public static bool IsPartOfEnum(this Enum value, Type enumType)
        {
            // Enum.Equals also compares types, so a value of another enum type with the same
            // number gives false. Undefined combinations of flags also give false.
            foreach (var flag in Enum.GetValues(enumType))
            {
                if (flag.Equals(value))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
