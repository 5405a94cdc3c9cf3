namespace Rendario.Applications.WelterenMineral.BasicTypes.Classification
{
    /// <summary>
    /// Factory responsible for creating <see cref="IPixelData{T}"/> instances.
    /// </summary>
    public interface IPixelDataFactory<T> where T : struct
    {
        /// <summary>
        /// Creates a <see cref="IPixelData{T}"/> instance of the specific size.
        /// </summary>
        /// <param name="width">The width.</param>
        /// <param name="height">The height.</param>
        /// <returns>The instance.</returns>
        IContiguousPixelData<T> Create(int width, int height);
    }
}
