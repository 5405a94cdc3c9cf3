/*
 * Exposes three condenser stigmators of the IOM optics object as read-write points for the probe
 * corrector base. Each getter reads the stigmator's input value and converts it with sense set to
 * true. Each setter wraps the point in a disposable IOM coordinate, assigns it and releases the
 * wrapper once the assignment returns. The stigmator is looked up in the optics collection on
 * every access, so nothing is cached here.
 */
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Types;

using IomOpticsRCW;

using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.Interfaces;
using Core.Shared.Utilities.Interfaces.Dispose;
using Core.Shared.Utilities.Interfaces.Dispatcher;
using Core.Shared.Utilities.Logging;
using TemApp.OneOmp.Base;
using TemApp.OneOmp.Interfaces;
using TemApp.OneOmp.Extensions;

namespace TemApp.OneOmp.IOM4.Pillar
{
    /// <summary>
    /// This class encapsulates the configuration and usage of the iom probe corrector.
    /// </summary>
    /// <inheritdoc />
    public class ProbeCorrector : ProbeCorrectorBase<IOptics2>
    {
        #region Properties

        /// <inheritdoc />
        protected override PointD CondenserStigmator3Fold
        {
            get => IOMOptics.Stigmators[enStigmator.enCondenserStigmator3Fold]
                                 .InputValue.ToPointD(sense: true);

            set
            {
                // The using block keeps the wrapped coordinate alive through the COM assignment
                // and disposes it right after; the two setters below follow the same pattern.
                using (IDisposable<Rendario.Common.gen.CoordinateFloat> iomWrapVal = value.ToCoordinateFloat())
                {
                    IOMOptics.Stigmators[enStigmator.enCondenserStigmator3Fold]
                               .InputValue = iomWrapVal.Object;
                }
            }
        }

        /// <inheritdoc />
        protected override PointD CondenserStigmatorComa
        {
            get => IOMOptics.Stigmators[enStigmator.enCondenserStigmatorComa]
                                 .InputValue.ToPointD(sense: true);

            set
            {
                using (IDisposable<Rendario.Common.gen.CoordinateFloat> iomWrapVal = value.ToCoordinateFloat())
                {
                    IOMOptics.Stigmators[enStigmator.enCondenserStigmatorComa]
                               .InputValue = iomWrapVal.Object;
                }
            }
        }

        /// <inheritdoc />
        protected override PointD CondenserStigmatorCoarse
        {
            // This coarse property reads and writes the enCondenserStigmatorCoarse2 entry of the
            // stigmator collection.
            get => IOMOptics.Stigmators[enStigmator.enCondenserStigmatorCoarse2]
                                 .InputValue.ToPointD(sense: true);

            set
            {
                using (IDisposable<Rendario.Common.gen.CoordinateFloat> iomWrapVal = value.ToCoordinateFloat())
                {
                    IOMOptics.Stigmators[enStigmator.enCondenserStigmatorCoarse2]
                               .InputValue = iomWrapVal.Object;
                }
            }
        }

        #endregion

        /// <inheritdoc />
        public ProbeCorrector(
            IDisposeStack disposeStack,
            IPlatformAccess platformAccess,
            IInstrument instrument,
            IOptics2 iomOptics)
            : base(disposeStack, platformAccess, instrument, iomOptics)
        {
        }
    }
}
