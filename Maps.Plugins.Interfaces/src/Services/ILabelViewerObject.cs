/*
 * A viewer object that carries text, with a settable font and brush.
 */
namespace Maps.Plugins.Interfaces.Services
{
    public interface ILabelViewerObject : IViewerObject
    {
        System.Drawing.Font Font { get; set; }
        System.Drawing.Brush Brush { get; set; }
        string Text { get; set; }
    }
}
