// Stands in for the SDK's image metadata (Rendario.Common.gen.Metadata): the detectors that took part in an
// acquisition, as the simulated server reports them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rendario.Common.gen.Metadata
{
    public enum ImagingDetector_DarkGainCorrectionType { NONE, SW_CORRECT, HW_CORRECT }

    public interface IImagingDetector
    {
        string DetectorName { get; }
        ImagingDetector_DarkGainCorrectionType DarkGainCorrectionType { get; set; }
    }

    public sealed class CustomProperty
    {
        public CustomProperty(string name, object value) { Name = name; Value = value; }
        public string Name { get; }
        public object Value { get; set; }
    }

    public sealed class CustomProperties : List<CustomProperty>
    {
        public CustomProperty Find(string name) => this.FirstOrDefault(p => p.Name == name);
        public void Set(string name, object value)
        {
            var property = Find(name);
            if (property == null) Add(new CustomProperty(name, value)); else property.Value = value;
        }
    }

    public interface IMetadata
    {
        IList<object> Detectors { get; }
        CustomProperties CustomProperties { get; }
    }

    public class Metadata : IMetadata
    {
        public IList<object> Detectors { get; } = new List<object>();
        public CustomProperties CustomProperties { get; } = new CustomProperties();
    }

    public sealed class ImagingDetector : IImagingDetector
    {
        public string DetectorName { get; set; }
        public ImagingDetector_DarkGainCorrectionType DarkGainCorrectionType { get; set; }
    }
}


namespace Rendario.Common.Metadata.MetadataQuantifiedConverters.FromComMetadata
{
    /// <summary>Conversions of the server's values (VARIANTs) to .NET types.</summary>
    public static class RendarioComTypes
    {
        /// <summary>A number as double; null for an empty or non-numeric value.</summary>
        public static double? ToNullableDouble(this object value)
            => value == null || value is DBNull ? (double?)null : value is IConvertible convertible && !(value is string) ? convertible.ToDouble(null) : (double?)null;
    }
}
