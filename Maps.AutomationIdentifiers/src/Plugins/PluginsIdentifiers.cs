/*
 * Two button automation ids are grouped under NavigateStagePosition, each built as "Plugins" +
 * "PluginsIdentifiers" + the field name, e.g. "PluginsPluginsIdentifiersToMicroscopeButton".
 */
namespace Maps.AutomationIdentifiers.Plugins
{
    public static class PluginsIdentifiers
    {
        //NavigateStagePosition
        public const string FromMicroscopeButton = nameof(Plugins) + nameof(PluginsIdentifiers) + nameof(FromMicroscopeButton);

        public const string ToMicroscopeButton = nameof(Plugins) + nameof(PluginsIdentifiers) + nameof(ToMicroscopeButton);
    }
}
