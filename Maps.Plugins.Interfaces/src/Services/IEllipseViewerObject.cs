/*
 * A viewer object for an ellipse, with a settable drawing pen and a width and height in screen
 * units.
 */
namespace Maps.Plugins.Interfaces.Services
{
    public interface IEllipseViewerObject : IViewerObject
    {
        System.Drawing.Pen Pen { get; set; }
        float ScreenWidth { get; set; }
        float ScreenHeight { get; set; }
    }
}
