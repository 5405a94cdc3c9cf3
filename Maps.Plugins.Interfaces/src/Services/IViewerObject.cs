/*
 * Places an overlay object in the viewer at a Position, shifted by a screen displacement, with
 * visibility and a flag for following its parent.
 */
using Rendario.Applications.Perseus.Base.Types;
using System.Drawing;

namespace Maps.Plugins.Interfaces.Services
{
    public interface IViewerObject
    {
        Position Position { get; set; }
        Point ScreenDisplacement { get; set; }
        bool Visible { get; set; }
        bool StickWithParent { get; set; }
    }
}
