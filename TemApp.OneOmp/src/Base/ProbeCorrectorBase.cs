/*
 * Exposes three condenser stigmator settings, each a PointD, through IProbeCorrector while the
 * derived class supplies the device access. A caller holding the interface reaches the explicit
 * members, which call the matching protected abstract property inside COMUtils.Try; a COM failure
 * comes back as ProbeCorrectorException. The only state is the three dependencies fixed in the
 * constructor, and nothing is cached, so every read and write reaches the implementation.
 */
using Rendario.Types;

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
    /// Adapter base for probe corrector stigmators: each IProbeCorrector property forwards to a
    /// protected abstract property, and both get and set are wrapped so COM failures become
    /// ProbeCorrectorException tagged with the property name.
    /// </summary>
    public abstract class ProbeCorrectorBase<TIOMIOptics> : DisposableObjectBase, IProbeCorrector
        where TIOMIOptics : class
    {
        protected IPlatformAccess PlatformAccess { get; }
        protected IInstrument Instrument { get; }
        /// <summary>
        /// The class constraint on TIOMIOptics means a null instance can reach the constructor
        /// check; this base never calls into it, only derived classes do.
        /// </summary>
        protected TIOMIOptics IOMOptics { get; }

        /// <summary>
        /// Dependencies are null-checked once here, so derived implementations can rely on them
        /// being set.
        /// </summary>
        protected ProbeCorrectorBase(IDisposeStack disposeStack, IPlatformAccess platformAccess, IInstrument instrument, TIOMIOptics iomOptics) : base(disposeStack)
        {
            // The checks run in argument order, so when several arguments are null the exception
            // names platformAccess first.
            PlatformAccess = platformAccess.ThrowWhenNull(nameof(platformAccess));
            Instrument = instrument.ThrowWhenNull(nameof(instrument));
            IOMOptics = iomOptics.ThrowWhenNull(nameof(iomOptics));
        }

        // Properties

        PointD IProbeCorrector.CondenserStigmator3Fold { get => COMUtils.Try(() => CondenserStigmator3Fold, typeof(ProbeCorrectorException), x => ErrorCodes.OverrideCOMMessage(x, nameof(CondenserStigmator3Fold))); set => COMUtils.Try(() => CondenserStigmator3Fold = value, typeof(ProbeCorrectorException), x => ErrorCodes.OverrideCOMMessage(x, nameof(CondenserStigmator3Fold))); }

        /// <summary>
        /// The getter and the setter pass the same property name, so the resulting message does not
        /// say whether the read or the write failed.
        /// </summary>
        PointD IProbeCorrector.CondenserStigmatorComa { get => COMUtils.Try(() => CondenserStigmatorComa, typeof(ProbeCorrectorException), x => ErrorCodes.OverrideCOMMessage(x, nameof(CondenserStigmatorComa))); set => COMUtils.Try(() => CondenserStigmatorComa = value, typeof(ProbeCorrectorException), x => ErrorCodes.OverrideCOMMessage(x, nameof(CondenserStigmatorComa))); }

        PointD IProbeCorrector.CondenserStigmatorCoarse { get => COMUtils.Try(() => CondenserStigmatorCoarse, typeof(ProbeCorrectorException), x => ErrorCodes.OverrideCOMMessage(x, nameof(CondenserStigmatorCoarse))); set => COMUtils.Try(() => CondenserStigmatorCoarse = value, typeof(ProbeCorrectorException), x => ErrorCodes.OverrideCOMMessage(x, nameof(CondenserStigmatorCoarse))); }

        /// <summary>
        /// Implementations may let COM exceptions escape from either accessor; the explicit members
        /// above convert them.
        /// </summary>
        protected abstract PointD CondenserStigmator3Fold { get; set; }

        protected abstract PointD CondenserStigmatorComa { get; set; }

        protected abstract PointD CondenserStigmatorCoarse { get; set; }
    }
}
