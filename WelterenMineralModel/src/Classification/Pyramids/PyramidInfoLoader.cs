using Rendario.Applications.WelterenMineral.ProcessingTypes;

namespace WelterenMineralModel.Classification.Pyramids
{
    /// <summary>
    /// Loads the description (size, tiles, levels) of the grey-level pyramid stored in a folder.
    /// </summary>
    public class PyramidInfoLoader : IPyramidInfoLoader
    {
        public IPyramidInfo LoadFromPath(string path)
        {
            return new PyramidInfo(path, GrayScalePyramid.GetPyramidParameters(path));
        }
    }
}
