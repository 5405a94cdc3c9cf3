/*
 * Connects to the IOM4 core instrument through a COM connection object and exposes its subsystems
 * (column, detectors, scan, vacuum, screen, sample loading and more), each built from the matching
 * IOM sub-object and handed the shared DisposeStack and PlatformAccess. Each subsystem factory is
 * passed to CacheProperty. The autoloader, temperature control and vibration isolation system each
 * choose, from the Configuration flags, between a real implementation and an UnAvailable object.
 * Mode reads and writes the column operating mode through the IColumn2_2 interface, and
 * SetIlluminationMode adjusts the mode to the configured condenser lens system before the new mode
 * is written back.
 */
using Rendario.Applications.Common.Logging;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Omp.Interface.Simulation;
using System;

using IomFluScreen = IomFluscreenRCW.IFluScreen2;
using IomInstrument4Core = IomCoreRCW.IInstrument4;
using IomInstrument4Connection = IomCoreRCW.IInstrument4Connection;
using IomIvis = IomIVISRCW.IIVIS;
using IomScan = IomAcquisitionScanRCW.IScan;
using IomVacuum2 = IomVacuumRCW.IVacuum2;
using IomConfiguration = IomComercialInfoRCW.IConfiguration;
using Core.Shared.Utilities;
using TemApp.OneOmp.Generic;
using TemApp.OneOmp.Generic.SampleLoading;
using TemApp.OneOmp.IOM4.CameraCapabilities;
using TemApp.OneOmp.IOM4.Edx;
using TemApp.OneOmp.IOM4.Extensions;
using TemApp.OneOmp.IOM4.Pillar;
using TemApp.OneOmp.IOM4.SampleLoading;
using TemApp.OneOmp.IOM4.Scanning;
using TemApp.OneOmp.IOM4.Stem;
using TemApp.OneOmp.Misc;
using TemApp.OneOmp.Generic.Falcon;
using TemApp.OneOmp.Generic.Flucam;
using TemApp.OneOmp.Generic.Gatan;
using TemApp.OneOmp.Interfaces;
using TemApp.OneOmp.Interfaces.SampleLoading;
using Core.Shared.Utilities.Extensions;
using TemApp.OneOmp.Extensions;
using Core.Shared.Utilities.Dispatchers;

using Core.Shared.Utilities.Interfaces.Dispose;
using Core.Shared.Utilities.Interfaces.Dispatcher;
namespace TemApp.OneOmp.IOM4
{
  /// <summary>
  /// Represents the OMP root interface, providing methods and attributes
  /// for basic instrument operations.
  /// </summary>
  public class Instrument : InstrumentBase<IomInstrument4Core>
  {
    /// <summary>
    /// The live COM connection, where non-null means connected; ConnectToInstrument uses it as its
    /// guard and DisconnectFromInstrument releases and clears it.
    /// </summary>
    private IomInstrument4Connection Instrument4Connection { get; set; }

    /// <summary>
    /// Recast on every access rather than cached, and throws when the column object does not expose
    /// IColumn2_2, so Mode fails loudly on columns without this interface.
    /// </summary>
    protected IomOpticsRCW.IColumn2_2 IOMColumn22 => IOMInstrument.Column.Column.As<IomOpticsRCW.IColumn2_2>().ThrowWhenNull(nameof(IOMColumn22));

    /// <summary>
    /// Read by the autoloader, temperature control, vibration isolation and illumination mode
    /// choices, so those choices follow the instrument's reported configuration.
    /// </summary>
    protected override IConfiguration Configuration => CacheProperty(() => new Configuration(DisposeStack, this, IOMInstrument, IOMInstrument.CommercialInfo.As<IomConfiguration>()));

    /// <summary>
    /// The three detector factories are built here; the camera factory variant depends on an
    /// App.config flag (see GetCameraDetectorFactory).
    /// </summary>
    protected override IDetectors Detectors => CacheProperty(
        () => new Detectors(DisposeStack, PlatformAccess, this, IOMInstrument.Detectors, GetCameraDetectorFactory(), GetStemDetectorFactory(), GetEdxDetectorFactory()));

    protected override IAutoloader AutoLoader => CacheProperty(GetSupportedAutoLoader);

    protected override ITemperatureControl TemperatureControl => CacheProperty(GetSupportedTemperatureControl);

    protected override IColumn Column => CacheProperty(() => new Column(DisposeStack, this, PlatformAccess, IOMInstrument.Column, IOMInstrument.EnergyFilter));

    /// <summary>
    /// Relies on the Column object also implementing IColumnAlignments; otherwise this cast throws
    /// InvalidCastException on every access.
    /// </summary>
    protected override IColumnAlignments ColumnAlignments => (IColumnAlignments)Column;

    protected override IAcquisition Acquisition => CacheProperty(() => new Generic.Acquisition(DisposeStack, this));

    protected override IMetadataConverterHelper MetadataConverterHelper => CacheProperty(() => new MetadataConverterHelper(this));

    protected override IScan Scan => CacheProperty(() => new IOM4.Scanning.Scan(DisposeStack, PlatformAccess, this, IOMInstrument.Scan.As<IomScan>(), null));

    /// <summary>
    /// Vacuum receives the autoloader COM object as well as the vacuum interface.
    /// </summary>
    protected override IVacuum Vacuum => CacheProperty(() => new IOM4.SampleLoading.Vacuum(DisposeStack, PlatformAccess, this, IOMInstrument.Vacuum.As<IomVacuum2>(), IOMInstrument.AutoLoader));

    protected override IScreen Screen => CacheProperty(() => new Screen(DisposeStack, PlatformAccess, this, IOMInstrument.FluScreens.FluScreen2.As<IomFluScreen>()));

    protected override IDongle Dongle => CacheProperty(() => new License());

    protected override ICmosProtector CmosProtector => CacheProperty(() => new CmosProtector(this.DisposeStack, PlatformAccess, this, IOMInstrument.CmosProtector.As<IomAcquisitionCameraRCW.ICmosProtector>()));

    protected override IIntegratedVibrationIsolationSystem IntegratedVibrationIsolationSystem => CacheProperty(GetSupportedIntegratedVibrationIsolationSystem);
    /// <summary>
    /// Always true here, so only the configuration check in
    /// GetSupportedIntegratedVibrationIsolationSystem can yield the unavailable object unless a
    /// subclass overrides this.
    /// </summary>
    protected override bool IsIntegratedVibrationIsolationSystemSupported => true;

    protected override bool IsOffline => false;

    /// <summary>
    /// Not cached: every get and set talks to the column hardware.
    /// </summary>
    protected override InstrumentMode Mode
    {
      get => GetInstrumentMode();
      set => SetInstrumentMode(value);
    }

    // Instrument specific
    protected override Interfaces.InstrumentDetails Details { get; } = new Interfaces.InstrumentDetails()
    {
      Id = @"IOM4.V1",
      Description = @"IOM4 instrument implementation for TEM 6.15 and later.",
      SupportedTemVersions = new Version[] { Constants.TEM615 }
    };

    public Instrument(InstrumentConstructorArgs args) : base(args)
    {
    }
    /// <summary>
    /// Returns IOMInstrument without reconnecting when a connection already exists; otherwise it
    /// creates and connects a new connection and returns that connection's Instrument. On any
    /// failure the exception is logged and rethrown.
    /// </summary>
    protected override IomInstrument4Core ConnectToInstrument()
    {
      if (Instrument4Connection != null)
      {
        return IOMInstrument;
      }

      try
      {
        // The connection object is created through the COM dispatcher at Send priority, and its
        // result is returned to this caller.
        Instrument4Connection = PlatformAccess.COMDispatcher.Invoke(() => new IomCoreRCW.Instrument4ConnectionClass(), DispatcherPriority.Send);
        Instrument4Connection.Connect();
        return Instrument4Connection.Instrument;
      }
      catch (Exception e)
      {
        Log.Developer2.Warning(e.ToString());
        // Cleared so the guard above does not treat a failed, half-built connection as connected;
        // the next call tries again from scratch.
        Instrument4Connection = null;
        throw;
      }
    }
    protected override void DisconnectFromInstrument()
    {
      // A second disconnect, or one made without a connection, returns here and does nothing.
      if (Instrument4Connection == null)
      {
        return;
      }

      Instrument4Connection.ReleaseCOMInstance();
      Instrument4Connection = null;
    }

    protected override IHealthMonitoring GetHealthMonitoring(string publisherName)
    {
      return new HealthMonitoring(DisposeStack, publisherName);
    }

    protected override IHealthMonitoringParameters GetHealthMonitoringParameters(string publisherName)
    {
      return new HealthMonitoringParameters(DisposeStack, publisherName);
    }
    /// <summary>
    /// The checks run in a fixed order: configuration first, then simulation. For example, with no
    /// autoloader configured and the application in simulation, the result is
    /// UnAvailableAutoLoader, not SimulatedAutoloader.
    /// </summary>
    protected virtual IAutoloader GetSupportedAutoLoader()
    {
      var configuration = Configuration;
      if (!configuration.AutoloaderAvailable)
      {
        Log.Developer1.Information($"Auto loader not configured, returning {nameof(UnAvailableAutoLoader)}.");
        return new UnAvailableAutoLoader();
      }
      else if (SimulationMode.IsApplicationInSimulation())
      {
        Log.Developer1.Information($"Application is in simulation mode, returning {nameof(SimulatedAutoloader)}.");
        return new SimulatedAutoloader();
      }
      else
      {
        // The IOM autoloader wrapper is chosen from the TEM server version and then wrapped in the
        // generic AutoLoader with its initialize and load/unload timeouts.
        var iomAutoLoader = AutoLoaderUtils.GetIomAutoLoader(DisposeStack, PlatformAccess, this, IOMInstrument.AutoLoader, configuration.TemServerVersion);
        Log.Developer1.Information($"Using {iomAutoLoader.GetType().FullName} for generic {nameof(AutoLoader)} class.");
        return new Generic.SampleLoading.AutoLoader(DisposeStack, this, iomAutoLoader, Constants.AutoLoaderInitializeTimeout, Constants.AutoLoaderLoadUnloadTimeout);
      }
    }
    /// <summary>
    /// Temperature control is gated on autoloader availability; unlike GetSupportedAutoLoader there
    /// is no simulation branch.
    /// </summary>
    protected virtual ITemperatureControl GetSupportedTemperatureControl()
    {
      var configuration = Configuration;
      if (!configuration.AutoloaderAvailable)
      {
        Log.Developer1.Information($"Auto loader not configured, returning {nameof(UnAvailableTemperatureControl)}.");
        return new UnAvailableTemperatureControl();
      }
      else
      {
        var platformAccessSupportedTemperatureControl = SampleLoading.AutoLoaderUtils.GetSupportedTemperatureControl(DisposeStack, PlatformAccess, this, IOMInstrument.AutoLoader);
        Log.Developer1.Information($"Using {platformAccessSupportedTemperatureControl.GetType().FullName} for {nameof(TemperatureControl)} support.");
        return platformAccessSupportedTemperatureControl;
      }
    }

    /// <summary>
    /// Two gates must both pass: support (always true in this class) and the configuration flag;
    /// failing either yields the unavailable object.
    /// </summary>
    protected virtual IIntegratedVibrationIsolationSystem GetSupportedIntegratedVibrationIsolationSystem()
    {
      if (!IsIntegratedVibrationIsolationSystemSupported)
      {
        Log.Developer1.Information($"IVIS is not supported, returning {nameof(UnAvailableIntegratedVibrationIsolationSystem)}.");
        return new UnAvailableIntegratedVibrationIsolationSystem();
      }

      if (!Configuration.IsIntegratedVibrationIsolationSystemConfigured)
      {
        Log.Developer1.Information($"IVIS is not configured, returning {nameof(UnAvailableIntegratedVibrationIsolationSystem)}.");
        return new UnAvailableIntegratedVibrationIsolationSystem();
      }

      return new IntegratedVibrationIsolationSystem(DisposeStack, PlatformAccess, this, IOMInstrument.IntegratedVibrationIsolationSystem.As<IomIvis>());
    }

    private InstrumentMode GetInstrumentMode()
    {
      // Only the column operating mode is converted; projector, probe and illumination settings do
      // not affect the result.
      return IOMColumn22.GetMode().ColumnOperatingMode.ToOmpInstrumentMode();
    }

    /// <summary>
    /// Read-modify-write: the full current mode is fetched so that fields not set here keep their
    /// values, then written back with one SetMode. An unknown mode or an unsupported condenser
    /// system throws before SetMode, leaving the hardware unchanged.
    /// </summary>
    private void SetInstrumentMode(InstrumentMode instrumentMode)
    {
      var iomColumn2Mode = IOMColumn22.GetMode();

      switch (instrumentMode)
      {
        case InstrumentMode.STEM:
          {
            iomColumn2Mode.ColumnOperatingMode = IomOpticsRCW.enColumnOperatingMode.enColumnOperatingMode_Stem;
            iomColumn2Mode.ProjectorMode = IomOpticsRCW.enProjectorMode.enProjectorMode_Stem;
            iomColumn2Mode.ProbeMode = IomOpticsRCW.enProbeMode.enProbeMode_Stem;
            // Alpha illumination with SP submode applies only to Lens123 systems; a C1C2C3 system
            // replaces both with its calculated modes.
            SetIlluminationMode(iomColumn2Mode, IomOpticsRCW.enIlluminationMode_e.enAlpha, IomOpticsRCW.enIlluminationProbeSubMode.enSP);

            break;
          }
        case InstrumentMode.TEM:
          {
            iomColumn2Mode.ColumnOperatingMode = IomOpticsRCW.enColumnOperatingMode.enColumnOperatingMode_Tem;
            iomColumn2Mode.ProjectorMode = IomOpticsRCW.enProjectorMode.enProjectorMode_Imaging;
            iomColumn2Mode.ProbeMode = IomOpticsRCW.enProbeMode.enProbeMode_Tem;
            // TEM uses spot-size illumination with SPA submode, again only on Lens123 systems.
            SetIlluminationMode(iomColumn2Mode, IomOpticsRCW.enIlluminationMode_e.enBeamSpotsize, IomOpticsRCW.enIlluminationProbeSubMode.enSPA);
            break;
          }
        default:
          {
            throw new OmpException($"Unknown instrument state '{instrumentMode}'.");
          }
      }


      IOMColumn22.SetMode(iomColumn2Mode);
    }

    /// <summary>
    /// On Lens123 systems the given illumination mode and probe submode are applied and the free
    /// submode is set to FM. On C1C2C3 systems the arguments are ignored and all three fields take
    /// the calculated c1c2c3 values. Any other system throws.
    /// </summary>
    private void SetIlluminationMode(IomOpticsRCW.IColumnMode2 mode, IomOpticsRCW.enIlluminationMode_e illuminationMode, IomOpticsRCW.enIlluminationProbeSubMode illuminationProbeSubMode)
    {
      switch (Configuration.CondenserLensSystem)
      {
        case CondenserLensSystem.Lens123:
          {
            mode.IlluminationMode = illuminationMode;
            mode.IlluminationProbeSubMode = illuminationProbeSubMode;
            mode.IlluminationFreeSubMode = IomOpticsRCW.enIlluminationFreeSubMode.enFM;
            break;
          }
        case CondenserLensSystem.C1C2C3:
          {
            mode.IlluminationMode = IomOpticsRCW.enIlluminationMode_e.enIllum_c1c2c3CalcMode;
            mode.IlluminationProbeSubMode = IomOpticsRCW.enIlluminationProbeSubMode.enc1c2c3Calc;
            mode.IlluminationFreeSubMode = IomOpticsRCW.enIlluminationFreeSubMode.enc1c2c3Calc;
            break;
          }
        default:
          throw new OmpException($"Unsupported condenser lens system {Configuration.CondenserLensSystem}");
      }
    }

    /// <summary>
    /// Both branches receive the same four providers and differ only in the factory class, chosen
    /// by the camera capabilities feature flag in the configuration.
    /// </summary>
    private Rendario.Applications.Common.Omp.Interface.Interface.ICameraDetectorFactory GetCameraDetectorFactory()
    {
      var falconType = new FalconECCameraTypeProviderV2();
      var gatanType = new BioQuantumCameraTypeProvider(PlatformAccess.RegistryHelper);
      var flucamAvailabilityProvider = new FlucamAvailabilityProvider(PlatformAccess.ConfigHelper);
      var falconServiceAvailabilityProvider = new EfFalconServiceAvailabilityProvider();

      if (!TemApp.OneOmp.Extensions.CameraCapabilitiesExtensions.IsCapFeatureEnabled(PlatformAccess.ConfigHelper))
      {
        return new CameraDetectorFactory(DisposeStack, PlatformAccess, this, falconType, gatanType, flucamAvailabilityProvider, falconServiceAvailabilityProvider);
      }
      else
      {

        Log.Developer1.Information($"Camera Capabilities is enabled via App.config, returning {nameof(CapCameraDetectorFactory)}.");
        return new CapCameraDetectorFactory(DisposeStack, PlatformAccess, this, falconType, gatanType, flucamAvailabilityProvider, falconServiceAvailabilityProvider);
      }
    }
    private Rendario.Applications.Common.Omp.Interface.Interface.IStemDetectorFactory GetStemDetectorFactory()
    {
      // Creates a new stem factory on every call, whereas the EDX factory below goes through
      // CacheProperty.
      return new TemApp.OneOmp.IOM4.Stem.StemDetectorFactory(DisposeStack, PlatformAccess, this);
    }

    private Rendario.Applications.Common.Omp.Interface.Interface.IEdxDetectorFactory GetEdxDetectorFactory()
    {
      return CacheProperty(() => new EdxDetectorFactory(DisposeStack, PlatformAccess, this));
    }
  }
}
