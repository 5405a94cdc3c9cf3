using Core.Shared.Utilities.Extensions;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Types;
using Rendario.Common.gen;
using Rendario.Types;

namespace TemApp.OneOmp.Extensions
{
    /// <summary>
    /// Converts a float range to RangeData, and a coordinate to a point with the server's sign kept or turned around.
    /// </summary>
    public static class RangeAndPointConversions
    {
        public static RangeData<double> ToRangeData(this RangeFloat range, bool releaseCOMInstance = true)
            => range.ReleaseCOMInstance(comInstance => new RangeData<double>(comInstance.begin, comInstance.end), releaseCOMInstance);

        /// <summary>
        /// A stigmator's input value as a point. <paramref name="sense"/> true keeps the server's sign
        /// convention (x and y as read); false turns both around.
        /// </summary>
        public static PointD ToPointD(this ICoordinateFloat coordinate, bool sense, bool releaseCOMInstance = true)
            => coordinate.ReleaseCOMInstance(comInstance => sense ? new PointD(comInstance.x, comInstance.y) : new PointD(-comInstance.x, -comInstance.y), releaseCOMInstance);
    }
}
