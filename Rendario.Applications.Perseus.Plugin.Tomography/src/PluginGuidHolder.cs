using System;

namespace Rendario.Applications.Perseus.Plugin.Tomography.Plugin
{
    /// <summary>
    /// Needed so that the TemPlugin can be asserted in the TomographyPlugin visa verse
    /// </summary>
    public static class PluginGuidHolder
    {
        /// <summary>
        /// The Unique Id for this plugin
        /// </summary>
        public static readonly Guid Guid = new Guid("{CC9F36F2-866F-40BB-8A83-B195772EC679}");

        /// <summary>
        /// The unique Id of the TemPlugin
        /// </summary>
        public static readonly Guid ParentTemPluginGuid =
            new Guid("{9228DB87-59FE-48DB-819E-AF92F59751F5}");
    }
}
