using System;
using System.ComponentModel;
using System.Reflection;

namespace MLWS.Models
{
    public static class EnumExtensions
    {
        /// <summary>
        /// Returns the relative route held in the member's Description attribute.
        /// </summary>
        public static string Endpoint(this Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            var description = field?.GetCustomAttribute<DescriptionAttribute>();
            return description != null ? description.Description : value.ToString();
        }
    }
}
