/*
 * Lists feature flags, each carrying a Description attribute that holds its display text.
 */
using System.ComponentModel;

namespace Maps.Plugins.Interfaces.Services
{
    public enum FeatureFlag
    {
        [Description("Line Of Interest")]
        LineOfInterest
    }
}
