namespace MapsPlugin.XPS.Manager
{
    using System;

    /// <summary>
    /// The XPS plugin's unique id, under which it owns its layers' data and its project data.
    /// </summary>
    public static class PluginGuidHolder
    {
        public static readonly Guid Guid = new Guid("{3E6A1C52-8D47-4F0B-A2E9-5C71B0D4F813}");
    }
}
