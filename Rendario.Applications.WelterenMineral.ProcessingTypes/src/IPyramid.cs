using System;
using System.Collections.Generic;
using System.Drawing;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.Common;
using Rendario.Common.Pyramid;

namespace Rendario.Applications.WelterenMineral.ProcessingTypes
{
    /// <summary>
    /// A tiled image pyramid on disk whose regions are set to pixel values.
    /// </summary>
    public interface IPyramid<TPixel> : IDisposable
    {
        IPyramidInfo PyramidInfo { get; }

        void Update(IEnumerable<Tuple<IImageRegion, TPixel>> updates);
    }

    /// <summary>
    /// A pyramid of grey levels given as fractions of one.
    /// </summary>
    public interface IGrayScalePyramid : IPyramid<double>
    {
    }

    /// <summary>
    /// The stored parameters of a pyramid and where its tiles are.
    /// </summary>
    public interface IPyramidInfo
    {
        ImagePyramid.PyramidParameters PyramidParameters { get; }

        Size OverallSize { get; }

        Size TileSize { get; }

        int Step { get; }

        int Levels { get; }

        string PathToTile(int level, int column, int row);
    }

    /// <summary>
    /// The tile caches shared by all pyramids and the default tile size and step of new ones.
    /// </summary>
    public interface IPyramidImageCache
    {
        TileBitmapCache SharedTileImageCache8B { get; }

        TileBitmapCache SharedTileImageCache32B { get; }

        TileBitmapCache SharedCompoundTileImageCache { get; }

        Size DefaultPyramidTileSize { get; }

        int DefaultPyramidStep { get; }

        bool PermitShadersOnUIThread { get; }

        int DefaultNewPyramidIndependentCacheSizeMB { get; }

        void Clear();
    }
}
