/*
 * Adapts an IOM gun source COM object to the OMP source base class. High-voltage reads and
 * commands go straight to ISource, while conditioning, the HT-enabled flag and emission current go
 * through the ISourceAlignments view, and flashover state goes through IThermionicSource. The
 * field emission and monochromator helpers are picked by server version and configuration and
 * obtained through CacheProperty. The constructor subscribes to the COM events that match the
 * source type and forwards them to the base class's Raise methods, pushing each subscription onto
 * the dispose stack.
 */
using System;

using TemApp.OneOmp.IOM4.Extensions;

using IomGunRCW;

using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Types;
using Core.Shared.Utilities.Extensions;
using Core.Shared.Utilities.Tasks;

using TemApp.OneOmp.Base;
using TemApp.OneOmp.Interfaces;
using TemApp.OneOmp.Generic.Pillar;
using ISource = IomGunRCW.ISource;

namespace TemApp.OneOmp.IOM4.Pillar {
    public class Source : SourceBase<ISource> {
        #region Private stuff

        private const string EmissionControlNotImplemented = "Emission control not yet implemented in IOM";
        #endregion

        #region Access to COM interface classes

        /// <summary>
        /// Gets the IOM source alignment interface.
        /// </summary>
        protected ISourceAlignments IOMSourceAlignments => IOMSource.As<ISourceAlignments>();

        /// <summary>
        /// Gets the IOM thermionic source interface, if available.
        /// </summary>
        protected IThermionicSource IOMThermionicSource => IOMSource.As<IThermionicSource>();

        /// <summary>
        /// Gets the IOM extended source interface.
        /// </summary>
        protected ISource2 IOMSource2 => IOMSource.As<ISource2>().ThrowWhenNull(nameof(IOMSource2));

        /// <summary>
        /// Gets the IOM extended source 2_1 interface.
        /// </summary>
        protected ISource2_1 IOMSource2_1 => IOMSource.As<ISource2_1>().ThrowWhenNull(nameof(IOMSource2_1));
        #endregion

        #region Public properties
        #region HighVoltage
        protected override double HighVoltage {
            get => IOMSource.HighVoltage;
            set => IOMSource.SetHighVoltageAsync(value);
        }
        #endregion


        #region HVState
        /// <summary>
        /// The COM high-voltage state enum is translated to the OMP HighVoltageState by the
        /// ToOmpHighVoltageState extension.
        /// </summary>
        protected override HighVoltageState HVState => IOMSource.HighVoltageState.ToOmpHighVoltageState();
        #endregion


        #region IsHTEnabled
        /// <summary>
        /// Any state other than Disabled counts as enabled, so a high voltage that is switched off
        /// but not disabled still reports true.
        /// </summary>
        protected override bool IsHTEnabled => IOMSourceAlignments.HighVoltageState != enHighVoltageState.enHighVoltageState_Disabled;
        #endregion


        #region LastMeasuredEmissionCurrent
        protected override double LastMeasuredEmissionCurrent => IOMSourceAlignments.LastMeasuredEmissionCurrent;
        #endregion


        #region LastMeasuredHighVoltage
        protected override double LastMeasuredHighVoltage => IOMSource.LastMeasuredHighVoltage;
        #endregion


        #region Conditioning
        protected override ConditioningState Conditioning {
            // The COM flag has only two values, so only On and Off are ever reported; the setter
            // likewise accepts only those two.
            get => IOMSourceAlignments.ConditioningIsOn ? ConditioningState.On : ConditioningState.Off;
            set {
                switch (value) {
                case ConditioningState.Off: IOMSourceAlignments.SetConditioning(false); break;
                case ConditioningState.On: IOMSourceAlignments.SetConditioning(true); break;
                default: throw new ArgumentOutOfRangeException(nameof(Conditioning), value, null);         // This will not happen.
                }
            }
        }
        #endregion


        #region FieldEmissionSource
        protected override IFieldEmissionSource FieldEmissionSource => CacheProperty(GetSupportedFieldEmissionSource);
        #endregion


        #region Type
        protected override SourceType Type => CacheProperty(() => IOMSource.Type.ToOmpSourceType());

        #endregion


        #region Emission
        protected override bool Emission {
            get => throw new NotImplementedException(EmissionControlNotImplemented);
            set {
                if (value) throw new NotImplementedException(EmissionControlNotImplemented);
                if (IOMThermionicSource is null) throw new NotImplementedException("Emission control not yet applicable for FEG");
                IOMThermionicSource.StartGoingToFilamentStandby();
            }
        }
        #endregion
        #region IsRecoveringFromFlashOver

        /// <summary>
        /// A source that does not cast to IThermionicSource, such as a field emission gun, yields
        /// false through the null-conditional and the ?? fallback.
        /// </summary>
        protected override bool IsRecoveringFromFlashOver => IOMThermionicSource?.IsRecoveringFromFlashover ?? false;
        #endregion

        #region Monochromator
        protected override IMonochromator Monochromator => CacheProperty(GetSupportedMonochromator);
        #endregion
        #endregion


        #region Constructor
        /// <summary>
        /// The base constructor runs first, so the IOMSource, Instrument and DisposeStack members
        /// are available here; an unsupported source type throws from SubscribeToEvents and
        /// construction fails.
        /// </summary>
        public Source(Core.Shared.Utilities.Interfaces.Dispose.IDisposeStack disposeStack, IPlatformAccess platformAccess, IInstrument instrument, ISource iomSource) : base(disposeStack, platformAccess, instrument, iomSource) {
            SubscribeToEvents(iomSource);
        }
        #endregion


        #region Methods
        #region HighVoltageOn
        protected override void HighVoltageOn() => IOMSource.SetHighVoltageOn();
        #endregion


        #region MeasureHighVoltage
        protected override double MeasureHighVoltage() => IOMSource.MeasureHighVoltage();
        #endregion


        #region GetHighVoltageRange
        protected override RangeData<double> GetHighVoltageRange() {
            // The COM call returns both bounds through out parameters, which are packed into one
            // RangeData with min first.
            IOMSource.GetHighVoltageRange(out double min, out double max);
            return new RangeData<double>(min, max);
        }
        #endregion


        #region GetHighVoltageFixedValues
        protected override double[] GetHighVoltageFixedValues() => CacheProperty(() => IOMSource.HighVoltageFixedValues);
        #endregion


        #region GetHighVoltageFixedFreeSteps
        protected override double[] GetHighVoltageFixedFreeSteps() => CacheProperty(() => IOMSource.HighVoltageFixedFreeSteps);
        #endregion


        #region HighVoltageOff
        protected override void HighVoltageOff() => IOMSource.SetHighVoltageOff();
        #endregion

        #region GetSupportedFieldEmissionSource

        /// <summary>
        /// Chooses the field emission helper in three tiers. Before TEM74 it always returns the
        /// plain FieldEmissionSource. From TEM76 a cold-tip gun reported by ISource2_1 gets
        /// FieldEmissionSource2_1. Otherwise a cold tip reported by ISource2 gets
        /// FieldEmissionSource2. Anything else gets the plain FieldEmissionSource, including
        /// thermionic sources.
        /// </summary>
        protected virtual IFieldEmissionSource GetSupportedFieldEmissionSource() {
            // Below TEM74 neither the source type nor the tip type is queried.
            if (Instrument.Configuration.TemServerVersion < Constants.TEM74) {
                Log.Developer1.Information($"Using {typeof(FieldEmissionSource).FullName} for pre 7.4 support.");
                return new FieldEmissionSource(DisposeStack, PlatformAccess, Instrument, IOMSource);
            }

            // Any exception while reading the type or tip info is logged as a warning and the
            // method falls through to the plain FieldEmissionSource instead of failing.
            try {
                if(IOMSource.Type == enSourceType.enSourceType_FieldEmission) {

                    // On TEM76 or later the ISource2_1 tip check runs first; if it fails or
                    // reports a non-cold tip, the ISource2 check below still runs.
                    if (Instrument.Configuration.TemServerVersion >= Constants.TEM76) {
                        var iomFEG_4 = IOMSource.ToSource2_1GunInfo();
                        if (iomFEG_4.IsSuccess && iomFEG_4.Value.TipType == enFieldEmissionGunTipType.enFieldEmissionGunTipType_ColdFieldEmission) {
                            Log.Developer1.Information($"Using {typeof(FieldEmissionSource2_1).FullName} for CFEG support.");
                            return new FieldEmissionSource2_1(DisposeStack, PlatformAccess, Instrument, IOMSource2_1);
                        }
                    }

                    // A failed result (IsSuccess false) is treated the same as a non-cold tip.
                    var iomFEG_2 = IOMSource.ToSource2GunInfo();
                    if (iomFEG_2.IsSuccess && iomFEG_2.Value.TipType == enFieldEmissionGunTipType.enFieldEmissionGunTipType_ColdFieldEmission) {
                        Log.Developer1.Information($"Using {typeof(FieldEmissionSource2).FullName} for CFEG support.");
                        return new FieldEmissionSource2(DisposeStack, PlatformAccess, Instrument, IOMSource2);
                    }
                }
            } catch (Exception exp) {
                Log.Developer1.Warning($"Error while trying to retrieve TipType.{Environment.NewLine}{exp}");
            }
            // Reached for non-FEG sources, non-cold tips, failed tip lookups and caught
            // exceptions.
            Log.Developer1.Information($"Using {typeof(FieldEmissionSource).FullName} for none-CFEG support.");
            return new FieldEmissionSource(DisposeStack, PlatformAccess, Instrument, IOMSource);
        }

        #endregion

        #region GetSupportedMonochromator

        /// <summary>
        /// Returns UnAvailableMonochromator when none is configured; otherwise the server version
        /// picks between the IMonochromator2 and IMonochromator COM views.
        /// </summary>
        protected virtual IMonochromator GetSupportedMonochromator() {
            if (!Instrument.Configuration.MonochromatorAvailable) {
                Log.Developer1.Information($"Monochromator not configured, returning UnAvailableMonochromator.");
                return new UnAvailableMonochromator();
            }
            // TEM73 and later get Monochromator2 built on the IMonochromator2 view of the same COM
            // monochromator object.
            if (Instrument.Configuration.TemServerVersion >= Constants.TEM73) {
                Log.Developer1.Information($"Using {typeof(Monochromator2).FullName} for Monochromator support.");
                return new Monochromator2(DisposeStack, PlatformAccess, Instrument, IOMSource.Monochromator.As<IomMonochromatorRCW.IMonochromator2>());
            }

            Log.Developer1.Information($"Using {typeof(Monochromator).FullName} for Monochromator support.");
            return new Monochromator(DisposeStack, PlatformAccess, Instrument, IOMSource.Monochromator.As<IomMonochromatorRCW.IMonochromator>());
        }
        #endregion
        #endregion
        /// <summary>
        /// Only thermionic and field emission sources are supported. Each gets its own events
        /// interface, and the field emission branch has no flashover event, so
        /// OnRecoveringFromFlashOverChanged is wired only for thermionic guns.
        /// </summary>
        private void SubscribeToEvents(IomGunRCW.ISource iomSource) {
            switch (iomSource.Type) {
            case IomGunRCW.enSourceType.enSourceType_ThermionicEmission:
                var iomTES = IOMSource.As<IomGunRCW.IThermionicSourceEvents_Event>().ThrowWhenNull("IOMIThermionicSourceEvents");
                // Associate receives an attach lambda and a matching detach lambda that removes
                // the same handlers; the returned object is pushed onto DisposeStack so the
                // subscription is owned by the stack.
                DisposeStack.Push(iomTES.Associate(
                    t => {
                        t.HighVoltageChanged += OnHighVoltageChanged;
                        t.HighVoltageStateChanged += OnHighVoltageStateChanged;
                        t.RecoveringFromFlashoverChanged += OnRecoveringFromFlashOverChanged;
                    }, t => {
                        t.HighVoltageChanged -= OnHighVoltageChanged;
                        t.HighVoltageStateChanged -= OnHighVoltageStateChanged;
                        t.RecoveringFromFlashoverChanged -= OnRecoveringFromFlashOverChanged;
                    }));
                break;
            case IomGunRCW.enSourceType.enSourceType_FieldEmission:
                // ThrowWhenNull throws when the source does not expose the field emission events
                // interface, which stops construction.
                var iomFES = IOMSource.As<IomGunRCW.IFieldEmissionSourceEvents_Event>().ThrowWhenNull("IOMIFieldEmissionSourceEvents");
                DisposeStack.Push(iomFES.Associate(
                    f => {
                        f.HighVoltageChanged += OnHighVoltageChanged;
                        f.HighVoltageStateChanged += OnHighVoltageStateChanged;
                    }, f => {
                        f.HighVoltageChanged -= OnHighVoltageChanged;
                        f.HighVoltageStateChanged -= OnHighVoltageStateChanged;
                    }));
                break;
            // Any other source type stops construction with a SourceException naming the type.
            default: throw new SourceException($"Unsupported source type '{iomSource.Type}'.");
            }
        }

        #region Event handling
        /// <summary>
        /// The COM event arguments are dropped; the base Raise methods take no value, so listeners
        /// read the current value back through the properties.
        /// </summary>
        private void OnHighVoltageChanged(double val) => RaiseHighVoltageChanged();
        private void OnHighVoltageStateChanged(enHighVoltageState val) => RaiseHighVoltageStateChanged();
        private void OnRecoveringFromFlashOverChanged(bool val) => RaiseRecoveringFromFlashOverChanged();


        #endregion
    }
}
