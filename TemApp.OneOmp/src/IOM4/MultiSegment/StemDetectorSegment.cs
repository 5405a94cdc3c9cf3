/*
 * Adapts a single COM STEM detector segment to the segment base class. The name is read from the
 * COM segment, and gain and offset pass straight through to the COM getter and setter methods with
 * no caching, so each read returns the device's current value.
 */
using IomAcquisitionStemRCW;
using TemApp.OneOmp.Base;

namespace TemApp.OneOmp.IOM4.MultiSegment
{
    public class StemDetectorSegment : StemDetectorSegmentBase<IStemDetectorSegment>
    {
        /// <inheritdoc />
        protected override string Name
        {
            get { return IOMStemDetectorSegment.Name; }
        }

        /// <inheritdoc />
        protected override double Gain
        {
            get { return IOMStemDetectorSegment.GetGain(); }
            set { IOMStemDetectorSegment.SetGain(value); }
        }

        /// <inheritdoc />
        protected override double Offset
        {
            get { return IOMStemDetectorSegment.GetOffset(); }
            set { IOMStemDetectorSegment.SetOffset(value); }
        }

        /// <summary>
        /// releaseSegment is handed to the base unchanged and defaults to true.
        /// </summary>
        public StemDetectorSegment(IStemDetectorSegment iomStemDetector, bool releaseSegment = true) 
            : base(iomStemDetector, releaseSegment)
        {
        }
    }
}
