/*
 * Puts an X-ray data source behind the ISpatialXRayData interface by calling the factory once for
 * each member access, reading through the returned instance's Value and disposing it before
 * returning. No instance is shared between members, so calls keep no open state and need no
 * particular order, at the cost of one factory call per query. Only SemType is cached, through the
 * Lazy built in the constructor.
 */
using System;
using System.Drawing;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Classification;
using Rendario.Applications.WelterenMineral.BasicTypes.Models.Classification;

namespace WelterenMineralModel.Classification
{
    /// <summary>
    /// Creates and disposes a fresh data instance for every call, so no underlying data stays open
    /// between calls.
    /// </summary>
    public class SpatialXRayDataSimpleUsageProxy : ISpatialXRayData
    {
        private readonly SpatialXRayDataFactory _xRayDataFactory;
        /// <summary>
        /// Lazy's default mode is thread-safe, so concurrent first reads of SemType call the
        /// factory once, and an exception thrown by that first read is cached and rethrown on every
        /// later read.
        /// </summary>
        private readonly Lazy<string> _semTypeFactory;

        public SpatialXRayDataSimpleUsageProxy(SpatialXRayDataFactory xRayDataFactory)
        {
            _xRayDataFactory = xRayDataFactory;
            // SemType is read from a temporary instance once, then cached, so later calls do not
            // open the data again.
            _semTypeFactory =
                new Lazy<string>(() =>
                {
                    using (var spatialXRayData = xRayDataFactory())
                    {
                        return spatialXRayData.Value.SemType;
                    }
                });
        }

        public string SemType
        {
            get
            {
                return _semTypeFactory.Value;
            }
        }

        public ISpectrum GetSpectrumAtExactPoint(Point point)
        {
            using (var spatialXRayData = _xRayDataFactory())
            {
                return spatialXRayData.Value.GetSpectrumAtExactPoint(point);
            }
        }

        /// <summary>
        /// The out values come straight from the inner call before its instance is disposed.
        /// </summary>
        public long TotalSpectraStored
        {
            get
            {
                // Every read of this property calls the factory again, so reading it inside a loop
                // opens the data once per iteration.
                using (var spatialXRayData = _xRayDataFactory())
                {
                    return spatialXRayData.Value.TotalSpectraStored;
                }
            }
        }

        public ISpectrum GetSpectrumRepresentingPoint(Point point, out Point xrayPosition)
        {
            // The particle and measured-point ids are discarded, so this overload costs the same
            // single factory call as the full one.
            return GetSpectrumRepresentingPoint(point, out xrayPosition, out _, out _);
        }

        public ISpectrum GetSpectrumRepresentingPoint(Point point, out Point xrayPosition, out Guid? parentParticleId, out Guid? measuredPointId)
        {
            using (var spatialXRayData = _xRayDataFactory())
            {
                return spatialXRayData.Value.GetSpectrumRepresentingPoint(point, out xrayPosition, out parentParticleId, out measuredPointId);
            }
        }

        public bool IsDataAvailableAt(Point point)
        {
            // A check here followed by a spectrum fetch uses two separate factory instances.
            using (var spatialXRayData = _xRayDataFactory())
            {
                return spatialXRayData.Value.IsDataAvailableAt(point);
            }
        }

        public PixelClassification GetClassificationResultAtPoint(Point point)
        {
            using (var spatialXRayData = _xRayDataFactory())
            {
                return spatialXRayData.Value.GetClassificationResultAtPoint(point);
            }
        }
    }
}
