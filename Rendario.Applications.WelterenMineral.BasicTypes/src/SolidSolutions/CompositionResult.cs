/*
 * Holds a solid solution's concentration and its computed planar position; both are read-only
 * after construction.
 */
using System.Drawing;

namespace Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions
{
    public struct CompositionResult
    {
        public CompositionResult(double concentration, PointF position)
        {
            Concentration = concentration;
            Position = position;
        }
        public double Concentration { get; }
        public PointF Position { get; }
    }
}
