/*
 * Creates grain builders that share the fusing and grain path services given to the factory. The
 * tile set Id, stitching, background BSE threshold and pixel size come with each call.
 */
using System;
using Rendario.Applications.WelterenMineral.BasicTypes.Classification;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using ImageProcessing.GrainProcessing;
using ImageProcessing.ParticleProcessing;
using Rendario.Applications.WelterenMineral.Report.Query.Common;

namespace WelterenMineralModel.Reporting
{
    public class GrainBuilderFactory : IGrainBuilderFactory
    {
        private readonly IGrainFusing _grainFusing;
        private readonly IGrainPathCalculator _grainPathCalculator;

        /// <summary>
        /// Both services are held for the factory's lifetime and handed to every builder it
        /// creates.
        /// </summary>
        public GrainBuilderFactory(IGrainFusing grainFusing, IGrainPathCalculator grainPathCalculator)
        {
            _grainFusing = grainFusing;
            _grainPathCalculator = grainPathCalculator;
        }

        public IGrainBuilder Create(Guid tilesetId, IStitchInformation stitchInformation, double backgroundBseThreshold, MicronsPerPixel pixelResolution)
        {
            return new GrainBuilder(tilesetId, stitchInformation, _grainFusing, _grainPathCalculator, backgroundBseThreshold, pixelResolution);
        }

        /// <summary>
        /// Without the tile set's stitching, background threshold and pixel size: GrainSegmentationRunner.Run
        /// builds its builder from the tile set instead.
        /// </summary>
        public IGrainBuilder Create(Guid tilesetId, IMineralDatabase mineralDatabase)
        {
            // Passes null stitching, a zero threshold and a null resolution to the full overload.
            return Create(tilesetId, null, 0, null);
        }
    }
}
