/*
 * Wraps a COM multi-segment STEM detector so callers get managed segment and context objects
 * instead of COM ones. The constructor keeps the typed COM detector beside the base detector. The
 * Segments getter builds one StemDetectorSegment wrapper per COM segment and caches the list. Each
 * explicit interface member goes through COMUtils.Try with ScanningDetectorException as its
 * exception type. Creating a multi-segment context runs the COM call through the platform's COM
 * dispatcher.
 */
using System.Collections.Generic;
using Rendario.Applications.Common.Omp.Interface;
using Core.Shared.Utilities.Extensions;
using Core.Shared.Utilities.Interfaces;
using Core.Shared.Utilities.Interfaces.Dispose;
using Core.Shared.Utilities.Interfaces.Dispatcher;
using TemApp.OneOmp.Interfaces;

namespace TemApp.OneOmp.IOM4.MultiSegment
{
    public class MultiSegmentStemDetector : Stem.StemDetector, IMultiSegmentStemDetector
    {
        /// <summary>
        /// The cast of the IOM pillar object as an IOM Interface object.
        /// </summary>
        protected IomAcquisitionStemRCW.IMultiSegmentStemDetector IomIMultiSegmentStemDetector { get; }

        /// <inheritdoc />
        protected virtual IEnumerable<IStemDetectorSegment> Segments
        {
            get
            {
                // The null check runs before the cache lookup on every read, so a missing COM
                // segment collection throws even if a list was stored earlier.
                if (IomIMultiSegmentStemDetector.Segments == null)
                {
                    throw new ScanningDetectorException("There are no segments available.");
                }
                // The wrapper list is built inside CacheProperty under the key "Segments", so the
                // COM collection is only walked when that key holds no value.
                return CacheProperty(() =>
                {
                    var segments = new List<IStemDetectorSegment>();

                    foreach (IomAcquisitionStemRCW.IStemDetectorSegment segment in IomIMultiSegmentStemDetector.Segments)
                    {
                        segments.Add(new StemDetectorSegment(segment));
                    }
                    return segments;
                }, nameof(Segments));
            }
        }

        /// <inheritdoc />
        IEnumerable<IStemDetectorSegment> IMultiSegmentStemDetector.Segments
        {
            // Delegates to the virtual property, so an override of Segments also changes what
            // interface callers receive.
            get { return COMUtils.Try(() => Segments, typeof(ScanningDetectorException)); }
        }

        /// <inheritdoc />
        IStemDetectorContext IStemDetector.CreateContext()
        {
            // The plain detector interface still gets the base CreateStemDetectorContext result,
            // not a multi-segment context.
            return COMUtils.Try(CreateStemDetectorContext, typeof(ScanningDetectorException));
        }

        public MultiSegmentStemDetector(IDisposeStack disposeStack, IPlatformAccess platformAccess,
            IInstrument instrument, IomAcquisitionStemRCW.IMultiSegmentStemDetector iomStemDetector)
                : base(disposeStack, platformAccess, instrument, iomStemDetector)
        {
            // The same COM object also goes to the base constructor; this property only keeps it
            // typed as the multi-segment interface.
            IomIMultiSegmentStemDetector = iomStemDetector;
        }

        protected virtual IMultiSegmentStemDetectorContext CreateMultiSegmentContext()
        {
            // Only the COM call runs on the COM dispatcher; the returned context is then wrapped
            // with the default releaseContext of true.
            return new MultiSegmentStemDetectorContext(
                PlatformAccess.COMDispatcher.Invoke(() => IomIMultiSegmentStemDetector.CreateMultiSegmentContext()));
        }

        /// <inheritdoc />
        IMultiSegmentStemDetectorContext IMultiSegmentStemDetector.CreateMultiSegmentContext()
        {
            return COMUtils.Try(CreateMultiSegmentContext, typeof(ScanningDetectorException));
        }
    }
}
