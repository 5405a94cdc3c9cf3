/*
 * A pyramid whose pixels are colours; it adds no members.
 */
using System.Drawing;
using Rendario.Applications.WelterenMineral.ProcessingTypes;

namespace WelterenMineralModel.Classification.Pyramids
{
    public interface IColourPyramid : IPyramid<Color>
    {
    }
}
