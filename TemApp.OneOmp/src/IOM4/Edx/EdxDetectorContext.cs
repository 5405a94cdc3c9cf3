/*
 * Presents an EDX detector context's acquisition settings as properties of the platform context
 * base. The getters and setters for bin count, dispersion and shaping time each call the matching
 * Get or Set method on the wrapped context. Values are never held locally, so a read after a write
 * returns whatever the context reports. The offset is read-only, and releaseContext, true unless
 * given, is passed to the base.
 */
using Rendario.Imaging.gen.Pipeline;
using IomAcquisitionEdxRCW;
using TemApp.OneOmp.Base;

namespace TemApp.OneOmp.IOM4.Edx
{
    public class EdxDetectorContext : EdxDetectorContext<IEdxDetectorContext>
    {
        public EdxDetectorContext(IEdxDetectorContext iomDetectorContext, bool releaseContext = true) : base(iomDetectorContext, releaseContext)
        {
        }
    }

    public class EdxDetectorContext<TIOMIEdxDetectorContext> : EdxDetectorContextBase<TIOMIEdxDetectorContext> where TIOMIEdxDetectorContext : class, IEdxDetectorContext
    {
        /// <summary>
        /// Returns the wrapped acquisition context object itself.
        /// </summary>
        protected override object Source => IOMDetectorContext;

        protected override IPipelineSource Output => IOMDetectorContext.Output;

        protected override int BinCount
        {
            get
            {
                return IOMDetectorContext.GetBinCount();
            }

            set
            {
                IOMDetectorContext.SetBinCount(value);
            }
        }

        protected override double Dispersion
        {
            get
            {
                return IOMDetectorContext.GetDispersion();
            }

            set
            {
                IOMDetectorContext.SetDispersion(value);
            }
        }

        protected override double ShapingTime
        {
            get
            {
                return IOMDetectorContext.GetShapingTime();
            }

            set
            {
                IOMDetectorContext.SetShapingTime(value);
            }
        }

        /// <summary>
        /// There is no setter, so the offset can only be read from the context.
        /// </summary>
        protected override double OffSet => IOMDetectorContext.GetOffset();

        public EdxDetectorContext(TIOMIEdxDetectorContext iomDetectorContext, bool releaseContext = true) : base(iomDetectorContext, releaseContext)
        {
        }
    }
}
