/*
 * Wraps one measured point read from the database and converts it lazily, on the first read of
 * PositionAndSpectrum, into a position and spectrum in global stitched coordinates. The conversion
 * finds the point's tile in the stitch information, clips the represented region to what is
 * visible, keeps the x-ray coordinate inside that visible part, and builds the region mask through
 * CreateRegionSegments.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.ProcessingTypes;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Utils.Collections;

namespace WelterenMineralModel.Measurements.Maps
{
    public sealed class MeasuredPointAndBounds : IMeasuredPointBounds
    {
        private readonly MeasuredPoint _mp;
        private readonly IStitchInformation _stitchInformation;

        private IXRayPosition _positionAndSpectrum;
        private bool _initialised;

        public MeasuredPointAndBounds(MeasuredPoint mp, IStitchInformation stitchInformation)
        {
            _mp = mp;
            _stitchInformation = stitchInformation;
        }

        public IXRayPosition PositionAndSpectrum
        {
            get
            {
                // The flag, not a null check, marks the conversion as done, so a null result is
                // cached and never recomputed.
                if (_initialised == false)
                {
                    _initialised = true;
                    _positionAndSpectrum = ConvertXRayDbRecordToXRayPosition(_mp, _stitchInformation);
                }
                return _positionAndSpectrum;
            }
        }


        private static XRayPositionAndSpectrum ConvertXRayDbRecordToXRayPosition(MeasuredPoint mp, IStitchInformation stitchInformation)
        {
            // A point whose tile is absent from the stitch information has no position and yields
            // null.
            if (!stitchInformation.TilesById.TryGetValue(mp.TileId, out var tile))
            {
                return null;
            }

            var visibleRegion = tile.GetVisibleRegion(mp.RepresentedRegion);
            var measuredPointGlobalBounds = tile.GlobalPositionFromPositionWithinTile(mp.RepresentedRegion);

            // A point whose represented region has no visible pixels yields null.
            if (!visibleRegion.HasPixels)
            {
                return null;
            }

            var xrayPosition = tile.GlobalPositionFromPositionWithinTile(mp.Position);
            // When the x-ray coordinate lies outside the visible region, it moves to the visible
            // pixel with the smallest squared distance from it; on a tie, the first one returned
            // is used.
            if (!visibleRegion.Includes(xrayPosition))
            {
                xrayPosition = visibleRegion.IncludedPixels.MinByReplacement(p => p.DistanceFromSquared(xrayPosition)).First();
            }

            var xRayRegionSegments = CreateRegionSegments(visibleRegion, mp, measuredPointGlobalBounds);

            var xRayRegion = new ImageRegion(visibleRegion.Bounds, xRayRegionSegments);

            return new XRayPositionAndSpectrum(xrayPosition, xRayRegion, mp, mp.QuantifiedElements);
        }

        /// <summary>
        /// Creates a region segment which applies the global visibility masking onto this XRay's mask and bounds.
        /// Optimized for the case where there is only 1 visibility area and the measured point has no represented region mask.
        /// </summary>
        /// <param name="xrayRegion"></param>
        /// <param name="mp"></param>
        /// <param name="measuredPointGlobalBounds"></param>
        /// <returns></returns>
        private static IReadOnlyList<RegionSegment> CreateRegionSegments(IImageRegion xrayRegion, MeasuredPoint mp, Rectangle measuredPointGlobalBounds)
        {
            // With one visible area and no stored mask, the visible bounds alone describe the
            // region, so no clipped mask is built and the null mask is passed on.
            if (xrayRegion.IncludedAreas.Count() == 1 && mp.RepresentedRegionMask == null)
            {
                return new[] { new RegionSegment(xrayRegion.Bounds, mp.RepresentedRegionMask) };
            }

            var mask = mp.CreateRepresentedRegionMaskClippedByVisibleTiles(xrayRegion, measuredPointGlobalBounds);
            return new[] { new RegionSegment(xrayRegion.Bounds, mask) };

        }
    }
}
