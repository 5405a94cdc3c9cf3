/*
 * Wraps a rectangular array with x as the first dimension (width) and y as the second, so Width
 * and Height are read back from the array's own bounds.
 */
namespace Rendario.Applications.WelterenMineral.Utils.QSUtils
{
    /// <summary>
    /// A width by height array of values, addressed by x and y.
    /// </summary>
    public class Array2DImpl<T> : IArray2D<T>
    {
        private readonly T[,] _values;

        public Array2DImpl(int width, int height)
        {
            // A zero width or height gives an empty array, which SetAll leaves untouched.
            _values = new T[width, height];
        }

        public T this[int x, int y]
        {
            get => _values[x, y];
            set => _values[x, y] = value;
        }

        public int Width => _values.GetLength(0);

        public int Height => _values.GetLength(1);

        public void SetAll(T value)
        {
            for (var x = 0; x < Width; x++)
            {
                for (var y = 0; y < Height; y++)
                {
                    _values[x, y] = value;
                }
            }
        }
    }
}
