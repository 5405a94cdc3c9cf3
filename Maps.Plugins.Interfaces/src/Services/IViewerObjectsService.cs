/*
 * Creates ellipse and label overlays on top of a parent layer; each has a matching Destroy method.
 */
namespace Maps.Plugins.Interfaces.Services
{
    public interface IViewerObjectsService
    {
        IEllipseViewerObject CreateEllipseOnTop(ILayer parentLayer);
        void DestroyEllipse(IEllipseViewerObject ellipse);

        ILabelViewerObject CreateLabelOnTop(ILayer parentLayer);
        void DestroyLabel(ILabelViewerObject label);
    }
}
