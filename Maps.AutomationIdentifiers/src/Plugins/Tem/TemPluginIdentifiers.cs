/*
 * Holds one automation id, "TemTemPluginIdentifiersInstrumentModeLabel", read through the type
 * name.
 */
namespace Maps.AutomationIdentifiers.Plugins.Tem
{
    public class TemPluginIdentifiers
    {
        public const string InstrumentModeLabel = nameof(Tem) + nameof(TemPluginIdentifiers) + nameof(InstrumentModeLabel);
    }
}
