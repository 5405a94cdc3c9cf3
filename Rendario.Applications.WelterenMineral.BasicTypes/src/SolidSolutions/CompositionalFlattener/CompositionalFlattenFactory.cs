/*
 * Keeps one shared flattener for each supported composition size, all scaled to an extent of 100.
 * The sentinel position (-1, -1) lies outside every flattener's 0 to 100 coordinates.
 */
using System.Drawing;

namespace Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions.CompositionalFlattener
{
    public class CompositionalFlattenFactory
    {
        private static readonly PointF _uninitialisedPosition = new PointF(-1, -1);
        public static PointF UninitialisedPosition => _uninitialisedPosition;
        public static int MaximumExtent => 100;
        /// <summary>
        /// Indexed by composition size. Entries 0 and 1 are null, so sizes below 2 get null from
        /// Create, just as sizes above 4 do.
        /// </summary>
        private static readonly ICompositionFlattener[] flatteners = new ICompositionFlattener[]
        {
            null, null,
            new TwoCompositions(MaximumExtent),
            new ThreeCompositions(MaximumExtent),
            new FourCompositions(MaximumExtent)
        };

        public static ICompositionFlattener Create(int compositionSize)
        {
            if (compositionSize < 0 || compositionSize >= flatteners.Length)
            {
                return null;
            }
            // Returns the shared instance, so every caller asking for the same size gets the same
            // object.
            return flatteners[compositionSize];
        }
    }
}
