/*
 * Exposes three optics settings as SizeF pairs through IProjectionAlignments while the derived
 * class supplies the device access. Callers go through the explicit members, which invoke the
 * protected abstract property inside COMUtils.Try and turn a COM failure into OpticsException.
 * System.Drawing is imported only for SizeF. No value is cached, so every get and set reaches the
 * implementation.
 */
using System.Drawing;

namespace TemApp.OneOmp.Base
{
    using Core.Shared.Utilities.Extensions;
    using Rendario.Applications.Common.Omp.Interface;
    using IOM4;
    using Core.Shared.Utilities.Dispose;
    using Interfaces;
    using Core.Shared.Utilities.Interfaces;
    using Core.Shared.Utilities.Interfaces.Dispose;

    /// <summary>
    /// Adapter base for projection alignments: each IProjectionAlignments property forwards to a
    /// protected abstract property, and reads and writes are wrapped so COM failures surface as
    /// OpticsException naming the property.
    /// </summary>
    public abstract class ProjectionAlignmentsBase<TIOMIOptics> : DisposableObjectBase, IProjectionAlignments
        where TIOMIOptics : class
    {
        protected IPlatformAccess PlatformAccess { get; }
        protected IInstrument Instrument { get; }
        /// <summary>
        /// Only derived classes use this object; the class constraint lets the constructor's null
        /// check apply to it.
        /// </summary>
        protected TIOMIOptics IOMOptics { get; }

        /// <summary>
        /// Null arguments are rejected here, so derived classes use PlatformAccess, Instrument and
        /// IOMOptics without checks.
        /// </summary>
        protected ProjectionAlignmentsBase(IDisposeStack disposeStack, IPlatformAccess platformAccess, IInstrument instrument, TIOMIOptics iomOptics) : base(disposeStack)
        {
            // The base constructor has already run with disposeStack when these checks execute,
            // and argument order decides which null argument is reported first.
            PlatformAccess = platformAccess.ThrowWhenNull(nameof(platformAccess));
            Instrument = instrument.ThrowWhenNull(nameof(instrument));
            IOMOptics = iomOptics.ThrowWhenNull(nameof(iomOptics));
        }

        // Properties

        SizeF IProjectionAlignments.DiffractionShift { get => COMUtils.Try(() => DiffractionShift, typeof(OpticsException), x => ErrorCodes.OverrideCOMMessage(x, nameof(DiffractionShift))); set => COMUtils.Try(() => DiffractionShift = value, typeof(OpticsException), x => ErrorCodes.OverrideCOMMessage(x, nameof(DiffractionShift))); }

        /// <summary>
        /// All three properties share OpticsException, so a caller tells which alignment failed
        /// only by the name inside the message.
        /// </summary>
        SizeF IProjectionAlignments.ImageShift { get => COMUtils.Try(() => ImageShift, typeof(OpticsException), x => ErrorCodes.OverrideCOMMessage(x, nameof(ImageShift))); set => COMUtils.Try(() => ImageShift = value, typeof(OpticsException), x => ErrorCodes.OverrideCOMMessage(x, nameof(ImageShift))); }

        SizeF IProjectionAlignments.MagnificationCorrection { get => COMUtils.Try(() => MagnificationCorrection, typeof(OpticsException), x => ErrorCodes.OverrideCOMMessage(x, nameof(MagnificationCorrection))); set => COMUtils.Try(() => MagnificationCorrection = value, typeof(OpticsException), x => ErrorCodes.OverrideCOMMessage(x, nameof(MagnificationCorrection))); }

        /// <summary>
        /// Setters pass the value through unchanged; any range limit is left to the implementation.
        /// </summary>
        protected abstract SizeF DiffractionShift { get; set; }

        protected abstract SizeF ImageShift { get; set; }

        protected abstract SizeF MagnificationCorrection { get; set; }
    }
}
