/*
 * Maps an 8-bit intensity to a colour under a named palette.
 */
using System.Drawing;

namespace Rendario.Applications.WelterenMineral.BasicTypes
{
    public interface IHeatMap
    {
        Color GetColour(byte intensity);
        string Name { get; }
        bool IsGrayScale { get; }
    }
}
