namespace Rendario.Applications.WelterenMineral.Utils.QSUtils
{
    /// <summary>
    /// Exposes helper functions for the IArray2D interface.
    /// </summary>
    public static class IArray2DExtensions
    {
        /// <summary>
        /// Converts an IArray to a C# built in 2D array.
        /// </summary>
        /// <typeparam name="T">The type stored in the IArray2D.</typeparam>
        /// <param name="self">The IArray to convert from.</param>
        /// <returns>A C# 2D array equivalent of the IArray</returns>
        public static T[,] ToArray2D<T>(this IArray2D<T> self)
        {
            // The result is indexed [x, y], with Width as the first dimension, to match the
            // IArray2D indexer.
            var array = new T[self.Width, self.Height];
            for (int i = 0; i < self.Width; i++)
            {
                for (int j = 0; j < self.Height; j++)
                {
                    array[i, j] = self[i, j];
                }
            }
            return array;
        }
    }
}
