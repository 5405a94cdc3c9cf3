// The instrument base: connects through the subclass, caches the subsystems and exposes them as IInstrument.
using System;
using Core.Shared.Utilities.Interfaces;
using Core.Shared.Utilities.Interfaces.Dispose;
using Core.Shared.Utilities.Models;
using Rendario.Applications.Common.Logging;
using Rendario.Applications.Common.Omp.Interface;
using TemApp.OneOmp.Interfaces;

namespace TemApp.OneOmp
{
    /// <summary>The connection side of an instrument implementation, used by the factory to pick one.</summary>
    public interface IInstrumentConnection
    {
        /// <summary>
        /// The factory reads this before connecting, so implementations must be able to answer it
        /// without a live connection.
        /// </summary>
        InstrumentDetails Details { get; }
        /// <summary>
        /// Returns a Result rather than throwing; InstrumentBase&lt;TIom&gt; turns any exception
        /// from connecting into a failed Result that carries only the exception message.
        /// </summary>
        Result Connect();
        void Disconnect();
    }

    /// <summary>
    /// Every subsystem is a protected abstract member, and IInstrument and IInstrumentConnection
    /// are implemented explicitly by forwarding to those members. Subclasses override the protected
    /// members, and callers reach them only through the interfaces, for example via InstrumentItf
    /// or InstrumentConnectionItf.
    /// </summary>
    public abstract class InstrumentBase : CacheableModel, IInstrument, IInstrumentConnection
    {
        /// <summary>
        /// Settable, so a subclass can replace the logger that the constructor creates.
        /// </summary>
        protected ILogMessage Log { get; set; }

        protected IPlatformAccess PlatformAccess { get; }

        protected IOmpConfiguration OmpConfiguration { get; }

        /// <summary>The dispose stack the factory shares with every subsystem.</summary>
        protected new IDisposeStack DisposeStack { get; }

        /// <summary>
        /// Returns this typed as the interface, because explicitly implemented members cannot be
        /// called on an InstrumentBase reference directly.
        /// </summary>
        public IInstrument InstrumentItf => this;

        public IInstrumentConnection InstrumentConnectionItf => this;

        /// <summary>
        /// args must not be null: args.DisposeStack is read for the base constructor call before
        /// this body runs. The same stack is handed to CacheableModel and kept in the hiding
        /// DisposeStack property.
        /// </summary>
        protected InstrumentBase(InstrumentConstructorArgs args) : base(args.DisposeStack)
        {
            DisposeStack = args.DisposeStack;
            OmpConfiguration = args.OmpConfiguration;
            PlatformAccess = args.PlatformAccess;
            // GetType() gives the runtime type, so the log prefix names the concrete subclass, not
            // InstrumentBase.
            Log = new LogMessage(Constants.LogOriginator, GetType());
        }

        protected abstract IConfiguration Configuration { get; }
        protected abstract IDetectors Detectors { get; }
        protected abstract IAutoloader AutoLoader { get; }
        protected abstract ITemperatureControl TemperatureControl { get; }
        protected abstract IColumn Column { get; }
        protected abstract IColumnAlignments ColumnAlignments { get; }
        protected abstract IAcquisition Acquisition { get; }
        protected abstract IMetadataConverterHelper MetadataConverterHelper { get; }
        protected abstract IScan Scan { get; }
        protected abstract IVacuum Vacuum { get; }
        protected abstract IScreen Screen { get; }
        protected abstract IDongle Dongle { get; }
        protected abstract ICmosProtector CmosProtector { get; }
        protected abstract IIntegratedVibrationIsolationSystem IntegratedVibrationIsolationSystem { get; }
        /// <summary>
        /// Unlike the members above, this flag is not forwarded by any IInstrument member; only
        /// subclasses see it.
        /// </summary>
        protected abstract bool IsIntegratedVibrationIsolationSystemSupported { get; }
        protected abstract bool IsOffline { get; }
        /// <summary>
        /// The only read-write member; the IInstrument setter below forwards straight to this
        /// setter.
        /// </summary>
        protected abstract InstrumentMode Mode { get; set; }
        protected abstract InstrumentDetails Details { get; }
        protected abstract IHealthMonitoring GetHealthMonitoring(string publisherName);
        protected abstract IHealthMonitoringParameters GetHealthMonitoringParameters(string publisherName);

        /// <summary>Connects to the instrument; a failure is returned, not thrown.</summary>
        protected abstract Result Connect();

        protected abstract void Disconnect();

        IConfiguration IInstrument.Configuration => Configuration;
        /// <summary>
        /// OmpConfiguration is the one IInstrument member served from constructor args rather than
        /// from an abstract override.
        /// </summary>
        IOmpConfiguration IInstrument.OmpConfiguration => OmpConfiguration;
        IDetectors IInstrument.Detectors => Detectors;
        IAutoloader IInstrument.AutoLoader => AutoLoader;
        ITemperatureControl IInstrument.TemperatureControl => TemperatureControl;
        IColumn IInstrument.Column => Column;
        IColumnAlignments IInstrument.ColumnAlignments => ColumnAlignments;
        IAcquisition IInstrument.Acquisition => Acquisition;
        IMetadataConverterHelper IInstrument.MetadataConverterHelper => MetadataConverterHelper;
        IScan IInstrument.Scan => Scan;
        IVacuum IInstrument.Vacuum => Vacuum;
        IScreen IInstrument.Screen => Screen;
        IDongle IInstrument.Dongle => Dongle;
        ICmosProtector IInstrument.CmosProtector => CmosProtector;
        IIntegratedVibrationIsolationSystem IInstrument.IntegratedVibrationIsolationSystem => IntegratedVibrationIsolationSystem;
        bool IInstrument.IsOffline => IsOffline;
        InstrumentMode IInstrument.Mode { get => Mode; set => Mode = value; }
        IHealthMonitoring IInstrument.GetHealthMonitoring(string publisherName) => GetHealthMonitoring(publisherName);
        IHealthMonitoringParameters IInstrument.GetHealthMonitoringParameters(string publisherName) => GetHealthMonitoringParameters(publisherName);

        /// <summary>
        /// The connection side forwards to the same protected members, so the factory and the
        /// application see one object through two interfaces.
        /// </summary>
        InstrumentDetails IInstrumentConnection.Details => Details;
        Result IInstrumentConnection.Connect() => Connect();
        void IInstrumentConnection.Disconnect() => Disconnect();
    }

    /// <summary>An instrument over a server object model of type <typeparamref name="TIom"/>.</summary>
    public abstract class InstrumentBase<TIom> : InstrumentBase where TIom : class
    {
        /// <summary>
        /// Null until Connect succeeds, and reset to null by Disconnect; subsystems built on it
        /// need a prior successful Connect.
        /// </summary>
        protected TIom IOMInstrument { get; private set; }

        protected InstrumentBase(InstrumentConstructorArgs args) : base(args)
        {
        }

        /// <summary>
        /// May throw; Connect catches every exception from it.
        /// </summary>
        protected abstract TIom ConnectToInstrument();

        protected abstract void DisconnectFromInstrument();

        protected override Result Connect()
        {
            try
            {
                // If ConnectToInstrument throws, the assignment never happens and IOMInstrument
                // keeps its previous value.
                IOMInstrument = ConnectToInstrument();
                return Result.Ok();
            }
            catch (Exception e)
            {
                // Only e.Message goes into the Result; the exception object and its inner
                // exceptions are not passed on.
                return Result.Fail(e.Message);
            }
        }

        protected override void Disconnect()
        {
            // Runs before the reset, so DisconnectFromInstrument can still use IOMInstrument; if
            // it throws, IOMInstrument stays set.
            DisconnectFromInstrument();
            IOMInstrument = null;
        }

        protected override void Dispose(bool disposing)
        {
            // The IsDisposed guard keeps a second Dispose from disconnecting twice.
            if (IsDisposed) return;
            // Disconnects only on explicit disposal (disposing true); on the finalizer path only
            // the base cleanup runs.
            if (disposing) Disconnect();
            base.Dispose(disposing);
        }
    }
}
