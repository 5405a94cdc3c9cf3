/*
 * Groups camera-length entries by objective lens mode, so they can be looked up by display value
 * or by index. Each CameraLength holds the server COM object it was built from. Disposing the
 * buffer releases every one of those objects, so entries taken from a buffer must not be used
 * after it is disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.Extensions;
using Core.Shared.Utilities.Interfaces.Dispose;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Omp.Interface.Interface;

namespace TemApp.OneOmp.Generic.Pillar
{
    public sealed class CameraLength : ICameraLength
    {
        public object IOMSource { get; set; }

        public uint Index { get; set; }

        public ObjectiveLensMode ObjectiveLensMode { get; set; }

        public double NominalCameraLength { get; set; }

        public double DisplayValue { get; set; }

        public CameraLength(object iomSource)
        {
            // A null source throws here, because the buffer's Dispose calls ReleaseCOMInstance on
            // the source of every entry.
            IOMSource = iomSource.ThrowWhenNull(nameof(iomSource));
        }
    }

    /// <summary>
    /// The camera lengths of one magnification series, per objective lens mode; each series' indices start at 1.
    /// </summary>
    public sealed class CameraLengthBuffer : DisposableObjectBase
    {
        private const double CameraLengthValueTolerance = 1e-6;

        public MagnificationSeries MagnificationModeSeries { get; }

        private Dictionary<ObjectiveLensMode, ICollection<CameraLength>> CameraLengths { get; } = new Dictionary<ObjectiveLensMode, ICollection<CameraLength>>();

        public CameraLengthBuffer(IDisposeStack disposeStack, IDictionary<ObjectiveLensMode, ICollection<CameraLength>> cameraLengths, MagnificationSeries series) : base(disposeStack)
        {
            CameraLengths.AddRange(cameraLengths);
            MagnificationModeSeries = series;
        }

        /// <summary>
        /// Returns null when the mode has no entries or no entry matches within the tolerance. If
        /// several entries match, the first in collection order is returned.
        /// </summary>
        public CameraLength Find(ObjectiveLensMode mode, double displayValue)
            => CameraLengths.ContainsKey(mode) ? CameraLengths[mode].FirstOrDefault(x => RangeComparer.Compare(x.DisplayValue, displayValue, CameraLengthValueTolerance) == 0) : null;

        public CameraLength GetCameraLength(ObjectiveLensMode mode, uint index)
            => CameraLengths.ContainsKey(mode) ? CameraLengths[mode].FirstOrDefault(x => x.Index == index) : null;

        /// <summary>
        /// Unlike Find and GetCameraLength, an unknown mode throws ProjectionException instead of
        /// returning null. A known mode returns a new list built from the stored entries.
        /// </summary>
        public IEnumerable<ICameraLength> GetCameraLengths(ObjectiveLensMode mode)
            => CameraLengths.ContainsKey(mode) ? CameraLengths[mode].Cast<ICameraLength>().ToList() : throw new ProjectionException($"Unable to get camera lengths for {mode} mode");

        protected override void Dispose(bool disposing)
        {
            // A second Dispose returns at once, so no COM object is released twice.
            if (IsDisposed) return;
            if (disposing)
            {
                // The COM sources are released only when disposing is true.
                foreach (var cameraLength in CameraLengths.Values.SelectMany(x => x))
                    cameraLength.IOMSource.ReleaseCOMInstance();
            }
            base.Dispose(disposing);
        }
    }
}
