using Rendario.Applications.WelterenMineral.ProcessingTypes;

namespace WelterenMineralModel.Classification.Pyramids
{
    /// <summary>
    /// Helper for loading data about a pyramid.
    /// </summary>
    public interface IPyramidInfoLoader
    {
        /// <summary>
        /// Reads pyramid metadata from the given path into an IPyramidInfo.
        /// </summary>
        IPyramidInfo LoadFromPath(string path);
    }
}
