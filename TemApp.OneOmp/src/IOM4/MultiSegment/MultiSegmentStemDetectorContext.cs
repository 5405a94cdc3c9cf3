/*
 * Exposes the segment contexts of a COM multi-segment detector context as managed wrappers. The
 * generic base holds the COM context as IOMDetectorContext. SegmentContexts wraps each entry in a
 * StemDetectorSegmentContext and caches the resulting list by name. The explicit interface member
 * reaches that list through COMUtils.Try with ScanningDetectorException as its exception type.
 */
using System.Collections.Generic;
using Rendario.Applications.Common.Omp.Interface;
using Core.Shared.Utilities.Extensions;
using TemApp.OneOmp.IOM4.Stem;

namespace TemApp.OneOmp.IOM4.MultiSegment
{
    public class MultiSegmentStemDetectorContext : StemDetectorContext<IomAcquisitionStemRCW.IMultiSegmentStemDetectorContext>, IMultiSegmentStemDetectorContext
    {
        protected virtual IEnumerable<IStemDetectorSegmentContext> SegmentContexts
        {
            get
            {
                // Checked before the cache lookup, so a null COM collection throws on every read,
                // whether or not a list is already cached.
                if (IOMDetectorContext.SegmentContexts == null)
                {
                    throw new ScanningDetectorException("There are no segment contexts available.");
                }
                return CacheProperty(() =>
                {
                    var segmentContexts = new List<IStemDetectorSegmentContext>();

                    foreach (IomAcquisitionStemRCW.IStemDetectorSegmentContext segmentContext in IOMDetectorContext.SegmentContexts)
                    {
                        // Each wrapper uses the default releaseContext of true.
                        segmentContexts.Add(new StemDetectorSegmentContext(segmentContext));
                    }
                    return segmentContexts;
                }, nameof(SegmentContexts));
            }
        }

        /// <inheritdoc />
        IEnumerable<IStemDetectorSegmentContext> IMultiSegmentStemDetectorContext.SegmentContexts
        {
            // Goes through the virtual property, so derived classes can change what interface
            // callers see.
            get { return COMUtils.Try(() => SegmentContexts, typeof(ScanningDetectorException)); }
        }

        /// <summary>
        /// releaseContext is handed to the base unchanged and defaults to true.
        /// </summary>
        public MultiSegmentStemDetectorContext(IomAcquisitionStemRCW.IMultiSegmentStemDetectorContext iomStemDetectorContext, bool releaseContext = true)
            : base(iomStemDetectorContext, releaseContext)
        {
        }
    }
}
