/*
 * Adapts the server's vacuum object and its autoloader to the OMP vacuum interfaces. Vacuum reads
 * status and valve state through the platform's COM dispatcher. It builds gauges and the column
 * and autoloader buffer cycle objects inside factories passed to CacheProperty. The autoloader
 * buffer cycle object is picked by AutoLoaderUtils from the untyped autoloader and the server
 * version. Each typed variant derives from the generic AutoLoaderBufferCycle, which reaches the
 * server buffer cycle by casting the autoloader to the server's buffer cycle interface.
 */
using System.Collections.Generic;
using System.Linq;
using Core.Shared.Utilities.Extensions;
using Core.Shared.Utilities.Interfaces.Dispose;
using Core.Shared.Utilities.Models;
using IomVacuumRCW;
using Rendario.Applications.Common.Omp.Interface;
using TemApp.OneOmp.Interfaces;
using TemApp.OneOmp.IOM4.Extensions;
using IGauge = Rendario.Applications.Common.Omp.Interface.IGauge;

namespace TemApp.OneOmp.IOM4.SampleLoading
{
    /// <summary>
    /// The vacuum system of the column: its status, the column valves, the gauges and the buffer cycles of the column
    /// and of the autoloader.
    /// </summary>
    public class Vacuum : CacheableModel, IVacuum
    {
        protected IPlatformAccess PlatformAccess { get; }
        protected IInstrument Instrument { get; }
        protected IVacuum2 IOMVacuum { get; }
        /// <summary>
        /// Kept as a plain object; which interface it offers is sorted out by AutoLoaderUtils.
        /// </summary>
        protected object IOMAutoLoader { get; }

        public Vacuum(IDisposeStack disposeStack, IPlatformAccess platformAccess, IInstrument instrument, IVacuum2 iomVacuum, object iomAutoLoader)
            : base(disposeStack)
        {
            PlatformAccess = platformAccess.ThrowWhenNull(nameof(platformAccess));
            Instrument = instrument.ThrowWhenNull(nameof(instrument));
            IOMVacuum = iomVacuum.ThrowWhenNull(nameof(iomVacuum));
            IOMAutoLoader = iomAutoLoader;
        }

        /// <summary>
        /// The status and HolderInsertionCycle are read inside the same dispatcher call and
        /// combined by ToOmpVacuumStatus.
        /// </summary>
        protected virtual VacuumStatus Status => PlatformAccess.COMDispatcher.Invoke(() => IOMVacuum.Status.ToOmpVacuumStatus(IOMVacuum.HolderInsertionCycle));

        protected virtual ValveState ColumnValves
        {
            get => PlatformAccess.COMDispatcher.Invoke(() => IOMVacuum.ColumnValvesState).ToOmpValveState();
            // Only ValveState.Open maps to the server's open state; any other value closes the
            // column valves.
            set => PlatformAccess.COMDispatcher.Invoke(() => IOMVacuum.ColumnValvesState =
                value == ValveState.Open ? enColumnValvesState.enColumnValvesState_Open : enColumnValvesState.enColumnValvesState_Close);
        }

        protected virtual AirlockTMPState AirlockTMPState => IOMVacuum.AirlockTMPState.ToOmpAirlockTMPState();

        /// <summary>
        /// Each server gauge is wrapped in a Gauge sharing this object's dispose stack, and the
        /// list is built eagerly with ToList inside the factory.
        /// </summary>
        protected virtual IEnumerable<IGauge> Gauges => CacheProperty(() =>
            IOMVacuum.Gauges.Select(g => (IGauge)new Gauge(DisposeStack, PlatformAccess, Instrument, g)).ToList());

        protected virtual IColumnBufferCycle ColumnBufferCycle => CacheProperty(() => new ColumnBufferCycle(DisposeStack, PlatformAccess, Instrument, IOMVacuum));

        /// <summary>
        /// Which buffer cycle class comes back is decided by AutoLoaderUtils from the autoloader
        /// object and Instrument.Configuration.TemServerVersion.
        /// </summary>
        protected virtual IAutoLoaderBufferCycle AutoLoaderBufferCycle => CacheProperty(() =>
            AutoLoaderUtils.GetAutoLoaderBufferCycle(DisposeStack, PlatformAccess, Instrument, IOMAutoLoader, Instrument.Configuration.TemServerVersion));

        VacuumStatus IVacuum.Status => Status;
        ValveState IVacuum.ColumnValves { get => ColumnValves; set => ColumnValves = value; }
        AirlockTMPState IVacuum.AirlockTMPState => AirlockTMPState;
        IEnumerable<IGauge> IVacuum.Gauges => Gauges;
        IColumnBufferCycle IVacuum.ColumnBufferCycle => ColumnBufferCycle;
        IAutoLoaderBufferCycle IVacuum.AutoLoaderBufferCycle => AutoLoaderBufferCycle;
    }

    /// <summary>
    /// The buffer cycle of the autoloader, over the buffer cycle the server's autoloader offers.
    /// </summary>
    public class AutoLoaderBufferCycle<TIOMAutoLoader> : CacheableModel, IAutoLoaderBufferCycle where TIOMAutoLoader : class
    {
        protected IPlatformAccess PlatformAccess { get; }
        protected TIOMAutoLoader IOMAutoLoader { get; }

        public AutoLoaderBufferCycle(IDisposeStack disposeStack, IPlatformAccess platformAccess, IInstrument instrument, TIOMAutoLoader iomAutoLoader)
            : base(disposeStack)
        {
            PlatformAccess = platformAccess.ThrowWhenNull(nameof(platformAccess));
            IOMAutoLoader = iomAutoLoader.ThrowWhenNull(nameof(iomAutoLoader));
        }

        /// <summary>
        /// Evaluated on every access: the autoloader is cast with As, and ThrowWhenNull raises with
        /// the given name when the autoloader does not offer IAutoloaderBufferCycle.
        /// </summary>
        protected IBufferCycle IOMBufferCycle => IOMAutoLoader.As<IomAutoLoaderRCW.IAutoloaderBufferCycle>().ThrowWhenNull("IOMIAutoloaderBufferCycle").BufferCycle;

        protected virtual BufferCycleState BufferCycleState => IOMBufferCycle.State.ToOmpBufferCycleState();

        /// <summary>
        /// Run is called through the COM dispatcher.
        /// </summary>
        protected virtual void StartBufferCycle() => PlatformAccess.COMDispatcher.Invoke(() => IOMBufferCycle.Run());

        BufferCycleState IAutoLoaderBufferCycle.BufferCycleState => BufferCycleState;
        void IAutoLoaderBufferCycle.StartBufferCycle() => StartBufferCycle();
    }

    /// <summary>
    /// Binds the generic buffer cycle to the server's IAutoloader_1 interface. The 2 and 2_1
    /// classes below do the same for their interfaces and add no behavior.
    /// </summary>
    public class AutoLoaderBufferCycle : AutoLoaderBufferCycle<IomAutoLoaderRCW.IAutoloader_1>
    {
        public AutoLoaderBufferCycle(IDisposeStack disposeStack, IPlatformAccess platformAccess, IInstrument instrument, IomAutoLoaderRCW.IAutoloader_1 iomAutoLoader)
            : base(disposeStack, platformAccess, instrument, iomAutoLoader) { }
    }

    public class AutoLoaderBufferCycle2 : AutoLoaderBufferCycle<IomAutoLoaderRCW.IAutoloader2>
    {
        public AutoLoaderBufferCycle2(IDisposeStack disposeStack, IPlatformAccess platformAccess, IInstrument instrument, IomAutoLoaderRCW.IAutoloader2 iomAutoLoader)
            : base(disposeStack, platformAccess, instrument, iomAutoLoader) { }
    }

    public class AutoLoaderBufferCycle2_1 : AutoLoaderBufferCycle<IomAutoLoaderRCW.IAutoloader2_1>
    {
        public AutoLoaderBufferCycle2_1(IDisposeStack disposeStack, IPlatformAccess platformAccess, IInstrument instrument, IomAutoLoaderRCW.IAutoloader2_1 iomAutoLoader)
            : base(disposeStack, platformAccess, instrument, iomAutoLoader) { }
    }
}
