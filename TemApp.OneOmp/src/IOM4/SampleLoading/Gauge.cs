/*
 * Adapts one device vacuum gauge to the common gauge base class: the device object goes to the
 * base constructor and is read back through IOMGauge, and each override returns one device value;
 * the alias above makes IGauge mean the device interface.
 */
using IomVacuumRCW;
using Core.Shared.Utilities.Extensions;
using Core.Shared.Utilities.Interfaces;
using Core.Shared.Utilities.Interfaces.Dispose;
using Core.Shared.Utilities.Interfaces.Dispatcher;
using TemApp.OneOmp.Base;
using TemApp.OneOmp.Interfaces;
using TemApp.OneOmp.IOM4.Extensions;
using Rendario.Applications.Common.Omp.Interface;
using IGauge = IomVacuumRCW.IGauge;

namespace TemApp.OneOmp.IOM4.SampleLoading
{
    /// <summary>
    /// Gauge adapter: values are read from the device on every access, and state and trip interval
    /// are translated to the common enums.
    /// </summary>
    public class Gauge : GaugeBase<IGauge>
    {
        /// <summary>
        /// All setup is left to the base constructor, and this class subscribes to no device event
        /// itself.
        /// </summary>
        public Gauge(IDisposeStack disposeStack, IPlatformAccess platformAccess, IInstrument instrument, IGauge iomGauge) : base(disposeStack, platformAccess, instrument, iomGauge) {}

        protected override string Name
        {
            get {return IOMGauge.Name;}
        }

        protected override GaugeState State
        {
            // Only State and TripInterval go through conversion extensions; Name, Pressure and
            // both range flags are returned as the device gives them.
            get {return IOMGauge.State.ToOmpGaugeState();}
        }

        protected override double Pressure
        {
            get {return IOMGauge.Pressure;}
        }

        protected override bool IsUnderflow
        {
            get {return IOMGauge.IsUnderflow;}
        }

        protected override bool IsOverflow
        {
            get {return IOMGauge.IsOverflow;}
        }

        protected override TripInterval TripInterval
        {
            get {return IOMGauge.TripInterval.ToOmpTripInterval();}
        }
    }
}
