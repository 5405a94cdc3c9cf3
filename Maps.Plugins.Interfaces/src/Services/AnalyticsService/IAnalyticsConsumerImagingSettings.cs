/*
 * Holds imaging settings that can be saved to a file and compared with another instance through
 * AreEqual.
 */
using System.Xml.Serialization;

namespace Maps.Plugins.Interfaces.Services.AnalyticsService
{
    public interface IAnalyticsConsumerImagingSettings
    {
        void Save(string file);
        bool AreEqual(IAnalyticsConsumerImagingSettings otherImagingSettings);
    }
}
