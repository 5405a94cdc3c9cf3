using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace Rendario.Applications.WelterenMineral.Utils
{
    /// <summary>
    /// Contains multidimensional array fast Fill method.
    /// NOTE: In order to be extendible, Fill method
    /// extends IEnumerable and not specific type of array.
    /// Note that two dimensional arrays can not be cast to IEnumerable
    /// </summary>
    public static class ArrayExtensions
    {
        #region Fill

        /// <summary>
        /// Fills entire array with the specified value.
        /// Note that every item that is a reference type
        /// will have the same reference.
        /// </summary>
        /// <typeparam name="T">Object type</typeparam>
        /// <param name="originalArray">Original object array</param>
        /// <param name="with">Fill value</param>
        /// <returns>Input array, but after fill has been finished</returns>
        public static T[] Fill<T>(this T[] originalArray, T with)
        {
            // An empty array is returned unchanged.
            for (int i = 0; i < originalArray.Length; i++)
            {
                originalArray[i] = with;
            }
            return originalArray;
        }

        /// <summary>
        /// Fills entire array with the specified value.
        /// Note that every item that is a reference type
        /// will have the same reference.
        /// </summary>
        /// <typeparam name="T">Object type</typeparam>
        /// <param name="originalArray">Original object array</param>
        /// <param name="with">Fill value</param>
        /// <returns>Input array, but after fill has been finished</returns>
        public static T[,,] Fill<T>(this T[,,] originalArray, T with)
        {
            // If any dimension is zero, no element is written and the array is returned as it was.
            var x = originalArray.GetLength(0);
            var y = originalArray.GetLength(1);
            for (int k = 0, z = originalArray.GetLength(2); k < z; k++)
            {
                for (int i = 0; i < x; i++)
                {
                    for (int j = 0; j < y; j++)
                    {
                        originalArray[i, j, k] = with;
                    }
                }
            }
            return originalArray;
        }

        #endregion

        #region Serialisation

        /// <summary>
        /// Byte masks are filled with an int constant such as 255, which the generic overload cannot infer.
        /// </summary>
        public static byte[,,] Fill(this byte[,,] originalArray, byte with) => Fill<byte>(originalArray, with);

        /// <summary>
        /// WARNING: F-YI.  Not for use in loops etc. 
        /// Returns the originalArray serialised by using the internal
        /// <see cref="BinaryFormatter"/> to produce a byte array.
        /// </summary>
        /// <param name="originalArray">3D byte array</param>
        /// <returns></returns>
        public static byte[] SerialiseToByteArray(this byte[,,] originalArray)
        {
            // Null in gives null out rather than an exception.
            if (originalArray == null) return null;
            var binFormatter = new BinaryFormatter();
            using (var mStream = new MemoryStream())
            {
                binFormatter.Serialize(mStream, originalArray);
                return mStream.ToArray();
            }
        }

        /// <summary>
        /// WARNING: F-YI.  Not for use in loops etc. 
        /// Using the <see cref="BinaryFormatter"/>, deserialises a previous serialised original array
        /// back into 3D byte array.
        /// </summary>
        /// <param name="originalArray">3D byte array</param>
        /// <returns></returns>
        public static byte[,,] DeserialseToMultiDimensionalArray(this byte[] originalArray)
        {
            // The binder rejects any type other than byte[,,] and byte with a
            // SerializationException.
            var binForm = new BinaryFormatter { Binder = new ByteArrayOnlyBinder() };
            using (var memStream = new MemoryStream())
            {
                memStream.Write(originalArray, 0, originalArray.Length);
                // Writing leaves the position at the end, and Deserialize reads from the current
                // position, so the stream is rewound first.
                memStream.Seek(0, SeekOrigin.Begin);
                // A payload that is a single boxed byte passes the binder but fails this cast with
                // InvalidCastException.
                return (byte[,,])binForm.Deserialize(memStream);
            }

        }

        /// <summary>
        /// Only lets the byte array types through when deserialising.
        /// </summary>
        private sealed class ByteArrayOnlyBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                // Only the full type name is compared. assemblyName is ignored.
                if (typeName == typeof(byte[,,]).FullName) return typeof(byte[,,]);
                if (typeName == typeof(byte).FullName) return typeof(byte);
                throw new SerializationException("Unexpected type in serialised array: " + typeName);
            }
        }

        #endregion

        #region Enumerable

        /// <summary>
        /// Extends a two dimensional array into enumerable.
        /// </summary>
        /// <typeparam name="T">Object type</typeparam>
        /// <param name="target">Two-dimensional array</param>
        /// <returns>Enumerable</returns>
        public static IEnumerable<T> ToEnumerable<T>(this T[,] target)
        {
            // ReSharper disable once ConvertToUsingDeclaration - For profiler.
            {
                // As an iterator, this body only runs on the first MoveNext, so a null target
                // throws then, not when ToEnumerable is called.
                int[] maxIndices =
                {
                    target.GetUpperBound(0),
                    target.GetUpperBound(1)
                };
                var minX = target.GetLowerBound(0);
                var minY = target.GetLowerBound(1);

                // Arrays with non-zero lower bounds are enumerated fully, and the upper bound is
                // inclusive. Output is row-major, with the last index varying fastest. An empty
                // dimension yields nothing.
                for (var x = minX; x <= maxIndices[0]; x++)
                for (var y = minY; y <= maxIndices[1]; y++)
                {
                    var item = target[x, y];
                    yield return item;
                }
            }
        }

        /// <summary>
        /// Extends a four dimensional array into enumerable.
        /// </summary>
        /// <typeparam name="T">Object type</typeparam>
        /// <param name="target">Four-dimensional array</param>
        /// <returns>Enumerable</returns>
        public static IEnumerable<T> ToEnumerable<T>(this T[,,,] target)
        {
            // ReSharper disable once ConvertToUsingDeclaration - For profiler.
            {
                int[] maxIndices =
                {
                    target.GetUpperBound(0),
                    target.GetUpperBound(1),
                    target.GetUpperBound(2),
                    target.GetUpperBound(3)
                };
                var minX = target.GetLowerBound(0);
                var minY = target.GetLowerBound(1);
                var minZ = target.GetLowerBound(2);
                var minW = target.GetLowerBound(3);

                // Same order as the 2D overload, with w varying fastest.
                for (var x = minX; x <= maxIndices[0]; x++)
                for (var y = minY; y <= maxIndices[1]; y++)
                for (var z = minZ; z <= maxIndices[2]; z++)
                for (var w = minW; w <= maxIndices[3]; w++)
                {
                    var item = target[x, y, z, w];
                    yield return item;
                }
            }
        }

        /// <summary>
        /// Extends a three dimensional array into enumerable.
        /// </summary>
        /// <typeparam name="T">Object type</typeparam>
        /// <param name="target">Three-dimensional array</param>
        /// <returns>Enumerable</returns>
        public static IEnumerable<T> ToEnumerable<T>(this T[,,] target)
        {
            // ReSharper disable once ConvertToUsingDeclaration - For profiler.
            {
                int[] maxIndices =
                {
                    target.GetUpperBound(0),
                    target.GetUpperBound(1),
                    target.GetUpperBound(2)
                };
                var minX = target.GetLowerBound(0);
                var minY = target.GetLowerBound(1);
                var minZ = target.GetLowerBound(2);

                // Same order as the 2D overload, with z varying fastest.
                for (var x = minX; x <= maxIndices[0]; x++)
                for (var y = minY; y <= maxIndices[1]; y++)
                for (var z = minZ; z <= maxIndices[2]; z++)
                {
                    var item = target[x, y, z];
                    yield return item;
                }
            }
        }
        #endregion

        #region Wiped from .NET 5

        /// <summary>
        /// Fills entire array with the specified value.
        /// Note that every item that is a reference type
        /// will have the same reference.
        /// </summary>
        /// <typeparam name="T">Object type</typeparam>
        /// <param name="originalArray">Original object array</param>
        /// <param name="with">Fill value</param>
        /// <returns>Input array, but after fill has been finished</returns>
        public static T[] FillFast<T>(this T[] originalArray, T with)
        {
            // A one-element array would fail the length check in the private overload, because a
            // one-item pattern is not shorter than it.
            if (originalArray.Length == 1)
            {
                originalArray[0] = with;
                return originalArray;
            }

            return FillFast(originalArray, new[] { with });
        }

        /// <summary>
        /// Fills the array with repeated sequences of the provided value.
        /// Note that every item that is a reference type
        /// will have the same reference.
        /// </summary>
        /// <typeparam name="T">Object type</typeparam>
        /// <param name="arrayToFill">Original object array</param>
        /// <param name="with">Fill value array</param>
        /// <returns>Input array, but after fill has been finished</returns>
        private static T[] FillFast<T>(this T[] arrayToFill, T[] with)
        {
            // The pattern must be strictly shorter than the target. Through the public overload an
            // empty array gets here with a one-item pattern and throws ArgumentException.
            if (with.Length >= arrayToFill.Length)
            {
                throw new ArgumentException("fillValue array length must be smaller than length of arrayToFill");
            }

            // Populate the initial fill value.
            Array.Copy(with, arrayToFill, with.Length);

            // Each pass doubles the filled prefix by copying it onto the space right after itself.
            // For length 10 and a one-item pattern: i=1 copies 1 item, i=2 copies 2, i=4 copies 4,
            // then i=8 is past half (5), so only the last 2 are copied.
            var half = arrayToFill.Length / 2;
            // Copy the initial fill value repeatedly to fill at increasing intervals.
            for (var i = with.Length; i < arrayToFill.Length; i *= 2)
            {
                var copyLength = i;
                // Past the midpoint a full doubling would run off the end, so only the remaining
                // tail is copied. copyLength never exceeds i, so the source and destination ranges
                // never overlap.
                if (i > half)
                {
                    copyLength = arrayToFill.Length - i;
                }

                Array.Copy(arrayToFill, 0, arrayToFill, i, copyLength);
            }

            return arrayToFill;
        }
        #endregion

        #region New extensions

        public static void GetMinMax(this float[,] arrayFloats, out float min, out float max)
        {
            // Dimension 0 is rows (height) and dimension 1 is columns (width), so elements are
            // read as [y, x].
            var width = arrayFloats.GetLength(1);
            var height = arrayFloats.GetLength(0);

            min = float.MaxValue;
            max = float.MinValue;
            for (var xVal = 0; xVal < width; xVal++)
            {
                for (var yVal = 0; yVal < height; yVal++)
                {
                    var val = arrayFloats[yVal, xVal];
                    // NaN marks a missing value and is skipped. Infinities are not skipped and
                    // count toward min and max.
                    if (!float.IsNaN(val))
                    {
                        min = Math.Min(min, val);
                        max = Math.Max(max, val);
                    }
                }
            }

            // min can only exceed max when no non-NaN value was seen, so the grid is empty or all
            // NaN, and both outputs become NaN. A single value v gives min = max = v.
            if (min > max)
            {
                min = float.NaN;
                max = float.NaN;
            }
            
        }
        #endregion
    }
}
