/*
 * Exposes microscope configuration values from the acquisition-layer configuration object to the
 * shared ConfigurationBase. Enum values are converted to application types through the ToOmp
 * extension methods. Most properties pass a lambda to the base class's CacheProperty; the
 * exceptions compute their value directly on each read. The constructor stores the instrument
 * interface, which only the vibration isolation check needs.
 */
using IomComercialInfoRCW;
using Rendario.Applications.Common.Omp.Interface;
using IomCoreRCW;
using Core.Shared.Utilities.Extensions;
using TemApp.OneOmp.Base;
using Rendario.Types;
using System;
using System.Linq;
using Core.Shared.Utilities.Interfaces;
using Core.Shared.Utilities.Interfaces.Dispose;
using Core.Shared.Utilities.Interfaces.Dispatcher;
using TemApp.OneOmp.IOM4.Extensions;

namespace TemApp.OneOmp.IOM4
{
    public class Configuration : ConfigurationBase<IConfiguration>
    {
        private IInstrument4 IOMInstrument { get; }
        #region Cached properties

        /// <summary>
        /// The server reports its version as a string, which new Version parses. For example,
        /// "1.2.3" gives major 1, minor 2, build 3; a string not in dotted numeric form throws.
        /// </summary>
        protected override Version TemServerVersion => CacheProperty(() => new Version(IOMConfiguration.ServerVersion));
        protected override MicroscopeType ProductFamily => CacheProperty(() => IOMConfiguration.ProductFamily.ToOmpMicroscopeType());
        protected override string ProductId => CacheProperty(() => IOMConfiguration.ProductId);
        protected override bool StemAvailable => CacheProperty(() => IOMConfiguration.StemAvailable);
        protected override bool ProbeCorrectorAvailable => CacheProperty(() => IOMConfiguration.ProbeCorrectorAvailable);
        protected override bool ImageCorrectorAvailable => CacheProperty(() => IOMConfiguration.ImageCorrectorAvailable);
        protected override bool FlucamAvailable => CacheProperty(() => IOMConfiguration.FluCamAvailable);
        protected override bool PhasePlateAvailable => CacheProperty(() => IOMConfiguration.PhasePlateAvailable);
        protected override bool AutomaticAperturesAvailable => CacheProperty(() => IOMConfiguration.AutomaticAperturesAvailable);
        protected override string ProductVersion => CacheProperty(() => IOMConfiguration.BuildVersion);
        protected override bool MonochromatorAvailable => CacheProperty(() => IOMConfiguration.MonochromatorAvailable);
        /// <summary>
        /// Not passed through CacheProperty: the instrument's detector list is queried on each
        /// read, and the result is true when it lists at least one EDX detector.
        /// </summary>
        protected override bool EdxAvailable => Instrument.Detectors.EdxDetectors.Any();
        protected override FegType Feg => CacheProperty(() => IOMConfiguration.FieldEmissionSourceType.ToOmpFegType());
        protected override CondenserLensSystem CondenserLensSystem => CacheProperty(() => IOMConfiguration.CondenserLensSystem.ToOmpCondenserLensSystem());
        protected override CompuStagePiezoConfiguration CompuStagePiezoConfiguration => CacheProperty(() => IOMConfiguration.CompuStagePiezoConfiguration.ToOmpCompuStagePiezoConfiguration());
        /// <summary>
        /// Fixed to true; nothing is read from the instrument.
        /// </summary>
        protected override bool HealthMonitoringAvailable => true;
        /// <summary>
        /// Depends on the instrument object rather than the configuration: the system counts as
        /// configured when IntegratedVibrationIsolationSystem is non-null.
        /// </summary>
        protected override bool IsIntegratedVibrationIsolationSystemConfigured 
            => CacheProperty(() => IOMInstrument.IntegratedVibrationIsolationSystem != null);
        protected override bool AutomatedCryoBoxAvailable => CacheProperty(() => IOMConfiguration.AutomatedCryoBoxAvailable);
        protected override bool AutoloaderAvailable => CacheProperty(() => IOMConfiguration.AutoloaderAvailable);
        protected override string InstrumentSerial => CacheProperty(() => IOMConfiguration.InstrumentSerial);
        protected override ObjectiveLensType ObjectiveLensType => CacheProperty(() => IOMConfiguration.LensType.ToOmpObjectiveLensType());
        protected override bool IsLorentzModeAvailable => CacheProperty(() => IOMConfiguration.LorentzModeAvailable);
        /// <summary>
        /// Reads the same MonochromatorAvailable value as the MonochromatorAvailable property
        /// above.
        /// </summary>
        protected override bool IsMonochromatorAvailable => CacheProperty(() => IOMConfiguration.MonochromatorAvailable);
        #endregion

        public Configuration(IDisposeStack disposeStack, IInstrument instrument, IInstrument4 iomInstrument, IConfiguration iomConfiguration) : base(disposeStack, instrument, iomConfiguration)
        {
            // ThrowWhenNull guards the instrument, which the vibration isolation property
            // dereferences.
            IOMInstrument = iomInstrument.ThrowWhenNull(nameof(iomInstrument));
        }
    }
}
