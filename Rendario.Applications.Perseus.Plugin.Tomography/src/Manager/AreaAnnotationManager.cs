/*
 * Annotation manager that claims layers carrying this plugin's GUID and paints each new layer it
 * creates in the one color given to its constructor; the import creates one instance per area kind
 * so the areas can be told apart by color.
 */
using System;
using System.Drawing;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Services;

namespace Rendario.Applications.Perseus.Plugin.Tomography.Plugin.Manager
{
    public class AreaAnnotationManager : IAnnotationManager
    {
        private readonly Color color;

        public AreaAnnotationManager(Color color)
        {
            this.color = color;
        }

        public Guid PluginGuid
        {
            get { return PluginGuidHolder.Guid; }
        }

        public string DisplayName
        {
            get { return "Batch Position Annotation Manager"; }
        }

        public string AnnotationDefaultName
        {
            get { return "Area"; }
        }

        public bool CanServe(IAnnotationLayer layer)
        {
            return layer.PluginGuid == PluginGuid;
        }

        public bool OnCreateNewAnnotationLayer(IAnnotationLayer layer)
        {
            layer.Color = color;
            return true;
        }
    }
}
