/*
 * Works out where the BSE image pyramid sits inside a data folder by trying three places in order.
 * It first uses a fixed pyramid subfolder if it exists on disk, then a relative path read through
 * MapsBsePyramidInfo, and last a default folder named after the tile set. Both public methods
 * share the first two checks and differ only in their fallback.
 */
using System.IO;
using Rendario.Applications.WelterenMineral.BasicTypes;

namespace Rendario.Applications.WelterenMineral.Database
{
  public class BsePyramid
  {
    /// <summary>
    /// Provides archtypical folder for MAPS to place the image pyramid
    /// </summary>
    public static string MapsOutputDirectory(string dataFolder, string tileSetId)
    {
      string returnValue;
      if (IsLatestMaps(dataFolder, out returnValue))
        return returnValue;
      if (IsPreviousMapsDataset(dataFolder, out returnValue))
        return returnValue;
      return Path.Combine(dataFolder, $"BseImage-{tileSetId}");
    }

    public static string PyramidDirectory(string dataFolder, string tileSetId)
    {
      string returnValue;
      if (IsLatestMaps(dataFolder, out returnValue))
        return returnValue;
      if (IsPreviousMapsDataset(dataFolder, out returnValue))
        return returnValue;
      // By now both checks have failed, so MapsOutputDirectory normally reaches its default. For
      // example, folder "D" and tile set "T" give D, BseImage-T, 0 joined as a path.
      return Path.Combine(MapsOutputDirectory(dataFolder, tileSetId), "0");
    }

    private static bool IsLatestMaps(string dataFolder, out string returnValue)
    {
      returnValue = Path.Combine(dataFolder, MapsBsePyramidInfo.BsePyramidFolder);
      return Directory.Exists(returnValue);
    }

    private static bool IsPreviousMapsDataset(string dataFolder, out string returnValue)
    {
      var relativePath = MapsBsePyramidInfo.ReadRelativePath(dataFolder);
      if (relativePath != null)
      {
        // GetFullPath turns the combined folder and stored relative path into an absolute path and
        // resolves any ".." segments.
        returnValue = Path.GetFullPath(Path.Combine(dataFolder, relativePath));
        return true;
      }
      // The empty string only fills the out parameter; both callers ignore it when false is
      // returned.
      returnValue = "";
      return false;
    }
  }
}
