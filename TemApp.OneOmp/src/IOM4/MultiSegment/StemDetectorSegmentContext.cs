/*
 * Adapts one COM segment context to the segment-context base class. The name comes from the
 * context's underlying segment, the enabled state is read live, and Enable and Disable forward
 * directly to the COM context.
 */
using IomAcquisitionStemRCW;
using TemApp.OneOmp.Base;

namespace TemApp.OneOmp.IOM4.MultiSegment
{
    public class StemDetectorSegmentContext : StemDetectorSegmentContextBase<IStemDetectorSegmentContext>
    {
        /// <inheritdoc />
        protected override string Name
        {
            // Read through the Segment property, so this reports the segment's own name rather
            // than a value stored on the context.
            get { return IOMSegmentContext.Segment.Name; }
        }

        /// <inheritdoc />
        protected override bool IsEnabled
        {
            // Not cached, so the value reflects any Enable or Disable call made just before.
            get { return IOMSegmentContext.IsEnabled; }
        }

        public StemDetectorSegmentContext(IStemDetectorSegmentContext iomSegmentContext, bool releaseContext = true)
            : base(iomSegmentContext, releaseContext)
        {
        }

        /// <inheritdoc />
        protected override void Enable()
        {
            IOMSegmentContext.Enable();
        }

        /// <inheritdoc />
        protected override void Disable()
        {
            IOMSegmentContext.Disable();
        }
    }
}
