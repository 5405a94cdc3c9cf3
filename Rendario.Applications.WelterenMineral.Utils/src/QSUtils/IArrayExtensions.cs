using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

// ReSharper disable once CheckNamespace
namespace Rendario.Applications.WelterenMineral.Utils.QSUtils
{
    /// <summary>
    /// Methods to make arrays acceptable of the IArray nad IArray2D interfaces.
    /// </summary>
    public static class IArrayExtensions
    {
        /// <summary>
        /// Converts an IArray with elements of type T into an IEnumerable of type T.
        /// </summary>
        /// <typeparam name="T">The type contained in the information.</typeparam>
        /// <param name="array">The IArray to convert from.</param>
        /// <returns>An IEnumerable equivalent of the IArray.</returns>
        public static IEnumerable<T> AsEnumerable<T>(this IArray<T> array)
        {
            for (var i = 0; i < array.Length; i++)
            {
                yield return array[i];
            }
        }

        /// <summary>
        /// Returns the min and max items in an enumerable.
        /// </summary>
        /// <typeparam name="T">The interior data type.</typeparam>
        /// <param name="array">The enumerable of interior items.</param>
        /// <param name="getMin">Returns the smallest element of the two values.</param>
        /// <param name="getMax">Returns the largest element of the two values.</param>
        /// <param name="skipValue">Skips values from min max calculations.</param>
        /// <returns>A tuple containing the min and max element resepecitvely.</returns>
        public static Tuple<T, T> MinMax<T>(this IEnumerable<T> array, Func<T, T, T> getMin, Func<T, T, T> getMax, Func<T, bool> skipValue)
        {
            // This tracks whether any value has been seen yet. It makes the first value that is
            // not skipped the starting value for both min and max.
            var maxFound = false;
            T max = default(T);
            T min = default(T);

            // If every value is skipped, or the sequence is empty, both items of the tuple are
            // default(T).
            array.Where(v => !skipValue(v))
            .ForEach(val =>
            {
                if (!maxFound)
                {
                    min = max = val;
                    maxFound = true;
                }
                else
                {
                    max = getMax(max, val);
                    min = getMin(min, val);
                }
            });

            return new Tuple<T, T>(min, max);
        }

        /// <summary>
        /// Sets all values of an array to the value specified.
        /// </summary>
        /// <typeparam name="T">Any type.</typeparam>
        /// <param name="array">The array to overwrite.</param>
        /// <param name="value">The value to set all elements to.</param>
        public static void SetAll<T>(this IArray2D<T> array, T value)
        {
            // This writes row by row. The indexer is called as [x, y], meaning column first.
            for (var j = 0; j < array.Height; j++)
            {
                for (var i = 0; i < array.Width; i++)
                {
                    array[i, j] = value;
                }
            }
        }

        /// <summary>
        /// Converts an IArray2D with elements of type T into an IEnumerable of type T.
        /// </summary>
        /// <typeparam name="T">The type contained in the information.</typeparam>
        /// <param name="array">The IArray2D to convert from.</param>
        /// <returns>An IEnumerable equivalent of the IArray2D.</returns>
        public static IEnumerable<T> AsEnumerable<T>(this IArray2D<T> array)
        {
            return array.AsEnumerable<T>(0, 0, array.Width, array.Height);
        }

        /// <summary>
        /// Converts part of an IArray2D with elements of type T into an IEnumerable of type T.
        /// </summary>
        /// <typeparam name="T">The type contained in the information.</typeparam>
        /// <param name="array">The IArray2D to convert from.</param>
        /// <param name="left">The leftmost point of the rectangle to start enumerating from.</param>
        /// <param name="top">The top point of the rectangle to start enumerating from.</param>
        /// <param name="width">The width of the rectangle to start enumerating from.</param>
        /// <param name="height">The height of the rectangle to start enumerating from.</param>
        /// <returns>An IEnumerable equivalent of the IArray2D.</returns>
        public static IEnumerable<T> AsEnumerable<T>(this IArray2D<T> array, int left, int top, int width, int height)
        {
            // The loop walks the rectangle row by row, from left to right within each row. No
            // bounds check is made here, so the indexer handles ranges that fall outside the
            // array.
            for (var y = top; y < top + height; y++)
            {
                for (var x = left; x < left + width; x++)
                {
                    yield return array[x, y];
                }
            }
        }

        /// <summary>
        /// Converts an IArray to a C# built in array.
        /// </summary>
        /// <typeparam name="T">The type stored in the IArray.</typeparam>
        /// <param name="self">The IArray to convert from.</param>
        /// <returns>A C# array equivalent of the IArray</returns>
        public static T[] ToArray<T>(this IArray<T> self)
        {
            var array = new T[self.Length];
            for (int i = 0; i < self.Length; i++)
            {
                array[i] = self[i];
            }
            return array;
        }
    }
}
