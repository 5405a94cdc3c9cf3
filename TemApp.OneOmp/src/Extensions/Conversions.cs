/*
 * Converts between COM interop geometry types (sizes, rectangles, coordinates, ranges) and .NET or
 * platform value types in both directions. Conversions out of COM go through ReleaseCOMInstance,
 * passing a callback that reads the COM fields together with the releaseCOMInstance flag.
 * Conversions into COM go through ToDisposableCOMInstance, passing a factory that builds a new COM
 * class instance from the source. The result comes back as a disposable wrapper that the caller
 * holds while the COM value is in use.
 */
using System.Drawing;
using Core.Shared.Utilities.Interfaces;
using Core.Shared.Utilities.Interfaces.Dispose;
using Core.Shared.Utilities.Interfaces.Dispatcher;
using Core.Shared.Utilities.Extensions;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Types;
using Rendario.Common.gen;
using Rendario.Imaging.gen.Pipeline;
using Rendario.Types;

namespace TemApp.OneOmp.Extensions
{
    public static class Conversions
    {
        /// <summary>
        /// Every COM-to-.NET conversion here defaults releaseCOMInstance to true and only forwards
        /// it to ReleaseCOMInstance.
        /// </summary>
        public static IResolution ToResolution(this Size2DInt size, bool releaseCOMInstance = true)
        {
            return size.ReleaseCOMInstance(comInstance => new Resolution(comInstance.width, comInstance.height), releaseCOMInstance);
        }

        public static Core.Shared.Utilities.Interfaces.IDisposable<Size2DInt> ToSize2DInt(this IResolution resolution)
        {
            // The (int) casts drop any fractional part, so an X of 1023.9 gives a width of 1023.
            return resolution.ToDisposableCOMInstance(source => new Size2DIntClass { width = (int)source.X, height = (int)source.Y });
        }

        public static Size ToSize(this Size2DInt size, bool releaseCOMInstance = true)
        {
            return size.ReleaseCOMInstance(comInstance => new Size { Width = comInstance.width, Height = comInstance.height }, releaseCOMInstance);
        }

        public static Core.Shared.Utilities.Interfaces.IDisposable<Size2DInt> ToSize2DInt(this Size size)
        {
            return size.ToDisposableCOMInstance(source => new Size2DIntClass { width = source.Width, height = source.Height });
        }

        public static Rectangle ToRectangle(this RectangleInt rectangle, bool releaseCOMInstance = true)
        {
            // RectangleInt holds edges, while Rectangle holds position and size: left 10, top 20,
            // right 50, bottom 80 becomes a Rectangle at (10, 20) with width 40 and height 60.
            return rectangle.ReleaseCOMInstance(comInstance => new Rectangle(comInstance.left, comInstance.top, comInstance.right - comInstance.left, comInstance.bottom - comInstance.top), releaseCOMInstance);
        }

        public static Core.Shared.Utilities.Interfaces.IDisposable<RectangleInt> ToRectangleInt(this Rectangle rectangle)
        {
            // Right and Bottom of System.Drawing.Rectangle are X + Width and Y + Height, so this
            // reverses ToRectangle: the rectangle above maps back to right 50 and bottom 80.
            return rectangle.ToDisposableCOMInstance(source => new RectangleIntClass { left = rectangle.Left, top = rectangle.Top, bottom = rectangle.Bottom, right = rectangle.Right });
        }

        public static PointD ToPointD(this ICoordinateFloat coordinate, bool releaseCOMInstance = true)
        {
            return coordinate.ReleaseCOMInstance(comInstance => new PointD(comInstance.x, comInstance.y), releaseCOMInstance);
        }

        public static Vector ToVector(this ICoordinateFloat coordinate, bool releaseCOMInstance = true)
        {
            return coordinate.ReleaseCOMInstance(comInstance => new Vector(comInstance.x, comInstance.y), releaseCOMInstance);
        }

        /// <summary>
        /// Width becomes the vector's X and height its Y.
        /// </summary>
        public static Vector ToVector(this Size2DFloat size, bool releaseCOMInstance = true)
        {
            return size.ReleaseCOMInstance(comInstance => new Vector(comInstance.width, comInstance.height), releaseCOMInstance);
        }

        public static Vector ToTNUVector(this ICoordinateFloat coordinate, bool releaseCOMInstance = true)
        {
            return coordinate.ReleaseCOMInstance(comInstance => new Vector(coordinate.x, coordinate.y), releaseCOMInstance);
        }

        public static SizeF ToSizeF(this ICoordinateFloat coordinate, bool releaseCOMInstance = true)
        {
            return coordinate.ReleaseCOMInstance(comInstance => new SizeF((float)coordinate.x, (float)coordinate.y), releaseCOMInstance);
        }

        public static Core.Shared.Utilities.Interfaces.IDisposable<CoordinateFloat> ToCoordinateFloat(this IVector vector)
        {
            // IVector and Vector sources copy X and Y straight into x and y without any cast.
            return vector.ToDisposableCOMInstance(source => new CoordinateFloatClass { x = source.X, y = source.Y });
        }

        public static Core.Shared.Utilities.Interfaces.IDisposable<CoordinateFloat> ToCoordinateFloat(this Vector vector)
        {
            return vector.ToDisposableCOMInstance(source => new CoordinateFloatClass { x = source.X, y = source.Y });
        }

        /// <summary>
        /// This is the reverse pairing of ToSizeF: Width goes to x and Height to y.
        /// </summary>
        public static Core.Shared.Utilities.Interfaces.IDisposable<CoordinateFloat> ToCoordinateFloat(this SizeF sizeF)
        {
            return sizeF.ToDisposableCOMInstance(source => new CoordinateFloatClass { x = source.Width, y = source.Height });
        }

        public static Core.Shared.Utilities.Interfaces.IDisposable<CoordinateFloat> ToCoordinateFloat(this PointD pointD)
        {
            return pointD.ToDisposableCOMInstance(source => new CoordinateFloatClass { x = source.X, y = source.Y });
        }

        public static RangeData<int> ToRangeData(this RangeInt range, bool releaseCOMInstance = true)
        {
            return range.ReleaseCOMInstance(comInstance => new RangeData<int>(comInstance.begin, comInstance.end), releaseCOMInstance);
        }
    }
}
