namespace Rendario.Applications.WelterenMineral.BasicTypes.Classification
{
    /// <summary>
    /// Generic type for storing the results of a spatial reduction
    /// </summary>
    public interface IPixelData<T> where T : struct
    {
        /// <summary>
        /// Width and Height set the valid ranges of x and y for the indexer.
        /// </summary>
        int Width { get; }

        int Height { get; }
        
        /// <summary>
        /// Gets or sets the <see cref="T"/> at the specified x.
        /// </summary>
        /// <param name="x">The x.</param>
        /// <param name="y">The y.</param>
        /// <value>
        /// The <see cref="T"/>.
        /// </value>
        T this[int x, int y] { get; set; }
    }
}
