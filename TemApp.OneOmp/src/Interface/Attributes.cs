// The OMP interface layer: attributes that describe the members of the detector enumeration, and their lookup.
using System;
using System.Linq;
using System.Reflection;

namespace Rendario.Applications.Common.Omp.Interface.Attributes
{
    /// <summary>The name of the detector an enumeration member stands for.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class NameAttribute : Attribute
    {
        public NameAttribute(string name) { Name = name; }
        public string Name { get; }
    }

    /// <summary>Marks a detector that is a STEM (scanning) detector.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class ScanningDetectorAttribute : Attribute { }

    /// <summary>Marks a detector that is a camera.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class CameraDetectorAttribute : Attribute { }

    public static class EnumAttributeExtensions
    {
        private static FieldInfo Field(Enum value) => value.GetType().GetField(value.ToString());

        public static bool HasAttribute<TAttribute>(this Enum value) where TAttribute : Attribute
            => Field(value)?.GetCustomAttributes(typeof(TAttribute), false).Any() == true;

        /// <summary>The name given by the NameAttribute; the member name without one.</summary>
        public static string ToName(this Enum value)
            => (Field(value)?.GetCustomAttributes(typeof(NameAttribute), false).FirstOrDefault() as NameAttribute)?.Name ?? value.ToString();
    }
}
