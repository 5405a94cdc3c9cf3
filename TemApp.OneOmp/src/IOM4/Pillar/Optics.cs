/*
 * Implements column optics on top of the IOM column and optics COM objects. Sub-components such as
 * projection, illumination, AFIS, probe corrector, distortion correction, deflector alignments and
 * the energy filter are built on first access and cached by name. Lens and deflector accessors
 * instead cast fresh from the COM collections on every read and throw when the cast fails.
 * Alignments go to and come from files in a per-product-family folder. Unblanking waits for a
 * settling time kept in the configuration. When AFIS is allowed and calibrated, the constructor
 * enables it and keeps re-enabling it until disposal.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Omp.Interface.Types;
using Rendario.Common.gen;

using IomOpticsRCW;

using JetBrains.Annotations;

using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.Extensions;
using Core.Shared.Utilities.Formatters;
using Core.Shared.Utilities.Interfaces;
using Core.Shared.Utilities.Interfaces.Dispose;
using Core.Shared.Utilities.Interfaces.Dispatcher;
using Core.Shared.Utilities.Logging;
using Core.Shared.Utilities.Tasks;
using TemApp.OneOmp.Base;
using TemApp.OneOmp.Generic.Pillar;
using TemApp.OneOmp.Interfaces;
using TemApp.OneOmp.IOM4.Extensions;

// it conflicts with COM Namespace IOM.
using TypesExtensions = TemApp.OneOmp.Extensions;
using IOM = IomEnergyFilterRCW;
using ICondenserDcDeflectorAlignments = Rendario.Applications.Common.Omp.Interface.ICondenserDcDeflectorAlignments;

namespace TemApp.OneOmp.IOM4.Pillar
{
    /// <summary>
    /// Optics implementation using IOM.
    /// </summary>
    public class Optics : OpticsBase<IColumn2_2, IOptics2>
    {
        #region Properties

        /// <summary>
        /// Alignment directory depending on product family
        /// </summary>
        // If 3D TEM is Talos then the directory is 'C:\Tecnai\alg\'
        protected string AlignmentsDirectory
        {
            get
            {
                // The folder is computed once and then cached, so a later change of product family
                // is not reflected. Talos uses the Tecnai folder; any other family uses its own
                // name, so a family that renders as Foo gives c:\Foo\alg\.
                return this.CacheProperty(
                    () =>
                        this.Instrument.Configuration.ProductFamily == MicroscopeType.AppSuiteTALOS
                            ? @"c:\Tecnai\alg\"
                            : $@"c:\{this.Instrument.Configuration.ProductFamily}\alg\",
                    nameof(AlignmentsDirectory));
            }
        }

        /// <summary>
        /// Gets the deflector control instance which takes the AC coupled deflector currents, which are primarily responsible for scanning the beam
        /// </summary>
        [NotNull]
        protected IBeamAcDeflector IOMBeamAcDeflector
        {
            get
            {
                // Not cached: each read indexes the COM deflector collection again and throws if
                // the entry does not implement the AC deflector interface.
                return GenericsUtils.ThrowWhenNull<IBeamAcDeflector>(
                    COMUtils.As<IBeamAcDeflector>(IOMOptics.Deflectors[enDeflector.enumBeamDeflectorAC]),
                    nameof(IOMBeamAcDeflector));
            }
        }

        /// <summary>
        /// Gets the deflector control instance which takes the DC deflector currents, which are apply a constant current to deflect the beam
        /// </summary>
        [NotNull]
        protected ICondenserDcDeflector IOMCondenserDcDeflector
        {
            get
            {
                // Same per-read lookup as the AC deflector, here for the DC condenser deflector
                // entry.
                return GenericsUtils.ThrowWhenNull<ICondenserDcDeflector>(
                    COMUtils.As<ICondenserDcDeflector>(IOMOptics.Deflectors[enDeflector.enumCondenserDeflectorDC]),
                    nameof(IOMCondenserDcDeflector));
            }
        }

        /// <summary>
        /// Gets the lens control instance which takes the C3 Lens currents, which primarily make up the C3 Objective Lens
        /// </summary>
        [NotNull]
        protected IC3Lens IOMC3Lens => GenericsUtils.ThrowWhenNull<IC3Lens>(
            COMUtils.As<IC3Lens>(IOMOptics.Lenses[enLens.enumC3Lens]),
            nameof(IOMC3Lens));

        /// <summary>
        /// Gets the lens control instance which takes the Objective Lens currents, which primarily make up the Final Objective Lens
        /// </summary>
        [NotNull]
        protected IObjectiveLens IOMObjectiveLens
        {
            get
            {
                // Looked up again on every read, like the C3 lens, so each property access below
                // makes a fresh COM cast.
                return GenericsUtils.ThrowWhenNull<IObjectiveLens>(
                    COMUtils.As<IObjectiveLens>(IOMOptics.Lenses[enLens.enumObjectiveLens]),
                    nameof(IOMObjectiveLens));
            }
        }

        #endregion

        #region Overrides of OpticsBase<IColumn2,IOptics2>

        /// <inheritdoc />
        protected override IProjection Projection
        {
            // Cached under the property name, so every caller shares one Projection built with
            // this instance's dispose stack and COM objects.
            get { return this.CacheProperty(() => new Projection(DisposeStack, PlatformAccess, Instrument, IOMColumn, IOMOptics), nameof(Projection)); }
        }

        /// <inheritdoc />
        protected override IIllumination Illumination
        {
            get { return this.CacheProperty(() => new Illumination(DisposeStack, PlatformAccess, Instrument, IOMColumn, IOMOptics), nameof(Illumination)); }
        }

        /// <inheritdoc />
        protected override IAberrationFreeImageBeamShift AberrationFreeImageBeamShift
        {
            // The constructor reads this through IsAfisAllowed, so this wrapper is created during
            // construction, not on a later first use.
            get { return this.CacheProperty(() => new AberrationFreeImageBeamShift(DisposeStack, PlatformAccess, Instrument, PlatformAccess.ConfigHelper, IOMOptics), nameof(AberrationFreeImageBeamShift)); }
        }

        /// <inheritdoc />
        protected override IEnergyFilter EnergyFilter
        {
            get
            {
                // The concrete filter type depends on which IOM interface the injected object
                // implements; the choice is made once and cached.
                return this.CacheProperty(() => GetSupportedEnergyFilter(IOMEnergyFilter), nameof(EnergyFilter));
            }
        }

        /// <inheritdoc />
        protected override IProbeCorrector ProbeCorrector
        {
            get { return this.CacheProperty(() => new ProbeCorrector(DisposeStack, PlatformAccess, Instrument, IOMOptics), nameof(ProbeCorrector)); }
        }

        /// <inheritdoc />
        protected override IDistortionCorrection DistortionCorrection
        {
            get { return this.CacheProperty(() => new DistortionCorrection(DisposeStack, PlatformAccess, Instrument, IOMOptics), nameof(DistortionCorrection)); }
        }

        /// <inheritdoc />
        protected override IBeamAcDeflectorAlignments BeamAcDeflectorAlignments
        {
            // The alignments collection is taken from the AC deflector at first access only; later
            // reads return the cached wrapper.
            get { return this.CacheProperty(() => new BeamAcDeflectorAlignments(DisposeStack, PlatformAccess, Instrument, IOMOptics, IOMBeamAcDeflector.Alignments), nameof(BeamAcDeflectorAlignments)); }
        }

        /// <inheritdoc />
        protected override ICondenserDcDeflectorAlignments CondenserDcDeflectorAlignments
        {
            // Takes its alignments from the DC condenser deflector and, unlike the AC variant, is
            // not given the optics object.
            get { return this.CacheProperty(() => new CondenserDcDeflectorAlignments(DisposeStack, PlatformAccess, Instrument, IOMCondenserDcDeflector.Alignments), nameof(CondenserDcDeflectorAlignments)); }
        }

        /// <inheritdoc />
        protected override bool AutoNormalizeEnabled
        {
            get
            {
                return IOMColumn.Normalization.AutoNormalizeEnabled;
            }
            set
            {
                IOMColumn.Normalization.AutoNormalizeEnabled = value;
            }
        }

        /// <inheritdoc />
        protected override double C3ImageDistanceParallelOffset
        {
            get
            {
                return IOMC3Lens.ImageDistanceParallelOffset;
            }
            set
            {
                IOMC3Lens.ImageDistanceParallelOffset = value;
            }
        }

        /// <inheritdoc />
        protected override double SphericalAberrationCoefficient
        {
            get
            {
                return IOMObjectiveLens.LensProperties.SphericalAberrationCoefficient;
            }
        }

        /// <inheritdoc />
        protected override double IntensityPreset
        {
            get
            {
                return IOMOptics.Alignments.IntensityPreset;
            }
            set
            {
                IOMOptics.Alignments.IntensityPreset = value;
            }
        }

        /// <inheritdoc />
        protected override bool AreCondenserDcDeflectorAlignmentsAvailable => true;

        #endregion

        /// <inheritdoc />
        public Optics(IDisposeStack disposeStack, IInstrument instrument, IPlatformAccess platformAccess, IColumn2_2 iomColumn, IOptics2 iomOptics, object iomEnergyFilter)
            : base(disposeStack, instrument, platformAccess, iomColumn, iomOptics, iomEnergyFilter)
        {
            // Reading IsAfisAllowed here decides, from the AFIS state at construction time,
            // whether AFIS is managed for this instance's whole lifetime.
            if (IsAfisAllowed)
            {
                // Enable afis now; disable and un-subscribe on dispose of this instance.
                DisposeStack.Push(new DisposableAction(() =>
                {
                    // Passing false attaches the IsEnabledChanged handler, which DisableAfis
                    // detaches again when the dispose stack releases this action.
                    EnableAFIS(false);
                }, DisableAfis));
            }
        }

        #region Overrides of OpticsBase<IColumn>

        /// <inheritdoc />
        protected override void BlankBeam()
        {
            IOMColumn.BlankBeam();
        }

        /// <inheritdoc />
        protected override void UnBlankBeam()
        {
            // Unblanking a beam that is already unblanked returns at once, so the settling wait is
            // paid only when the beam actually changes state.
            if (!IOMColumn.GetBeamBlanked())
            {
                return;
            }

            // A negative configured time means none has been stored yet; it is set from the
            // product-family default and saved before use.
            if (Instrument.OmpConfiguration.BeamBlankerUnblankSettingTime < 0)
            {
                InitializeBlankerSettlingTime();
            }

            var settlingTime = TimeSpan.FromSeconds(
                Instrument.OmpConfiguration.BeamBlankerUnblankSettingTime);

            // Unblank first, then wait: the Wait blocks the calling thread for the whole settling
            // time, so callers get control back only after the beam has settled.
            IOMColumn.UnblankBeam();
            Log.Developer2.Information(
                nameof(UnBlankBeam),
                $"Beam unBlanked. Wait for settling time: {settlingTime.Format()}.");
            Task.Delay(settlingTime)
                .Wait();
        }

        /// <inheritdoc />
        protected override void NormalizeLenses(Lenses lenses)
        {
            // The lens selection is turned into an array of IOM normalization properties and run
            // in a single Execute call.
            IOMColumn.Normalization.Execute(lenses.ToIomNormalizationProperties().ToArray());
        }

        /// <inheritdoc />
        protected override bool IsBeamBlanked()
        {
            return IOMColumn.GetBeamBlanked();
        }

        /// <inheritdoc />
        protected override ITransformationMatrix2D GetImageShiftToBeamShiftConversionMatrix()
        {
            return IOMOptics.Alignments.ImageShiftToBeamShiftConversionMatrix;
        }

        /// <inheritdoc />
        protected override bool DeactivateDoseProtector(ICameraDetector doseSensitiveCamera)
        {
            // The dose-sensitive camera is not touched and the result is always false.
            return false;
        }

        /// <inheritdoc />
        protected override string GetAlignmentsFolder()
        {
            // Returns the cached per-family folder; saving and loading both build their paths from
            // it too.
            return AlignmentsDirectory;
        }

        /// <inheritdoc />
        protected override Uri SaveAlignmentsToFile(string fileName)
        {
            // The full path is the alignments folder plus the name plus the alignments extension,
            // as built by GetAlignmentFullFileName.
            string fullName = GetAlignmentFullFileName(fileName);

            // Delete the file if exists
            PlatformAccess.FileSystemProvider.DeleteFileSafe(fullName);

            // The server gets only the bare name, while the existence check below looks in
            // AlignmentsDirectory with the extension added, so the two must name the same file.
            // Deleting first means a stale file from an earlier save cannot satisfy the poll.
            IOMOptics.Alignments.SaveToFile(fileName);

            // It sometimes takes a little for writing the file to occur so poll the
            // file-system until it exists or timeout is reached rather than checking existence immediately.
            if (!Retry.RetryUntil(
                    PlatformAccess.FileSystemProvider,
                    x => x.FileExists(fullName),
                    Constants.SaveAlignmentsToFileTimeout,
                    Constants.SaveAlignmentsToFilePollInterval))
            {
                // If the file has not appeared within the timeout, the save is reported as failed
                // even though the server call returned.
                throw new OpticsException("Could not save alignment file.");
            }

            // The returned URI is the local path built above, not anything reported by the server.
            return new Uri(fullName);
        }

        /// <inheritdoc />
        protected override void LoadAlignmentsFromFile(string fileName)
        {
            string fullFileName = GetAlignmentFullFileName(fileName);

            // The file is checked locally before the server is asked to load it, so a missing file
            // raises FileNotFoundException naming the full path.
            if (!PlatformAccess.FileSystemProvider.FileExists(fullFileName))
            {
                throw new FileNotFoundException($"Alignment file '{fullFileName}' not found.");
            }

            // As with saving, the server receives the bare name rather than the full path checked
            // above.
            IOMOptics.Alignments.LoadFromFile(fileName);
        }

        /// <inheritdoc />
        protected override void SaveAlignments()
        {
            // Writes the current alignments to the registry instead of to a file in the alignments
            // folder.
            IOMOptics.Alignments.SaveToRegistry();
        }
        #endregion

        /// <summary>
        /// Gets the supported <see cref="IEnergyFilter"/> by the instrument.
        /// </summary>
        /// <param name="energyFilter">IEnergyFilter, if any.</param>
        /// <returns>Supported IEnergyFilter</returns>
        [NotNull]
        protected virtual IEnergyFilter GetSupportedEnergyFilter(object energyFilter)
        {
            // Cases are matched in order: null means no filter and yields a placeholder, and
            // IEnergyFilter4 is tested before IEnergyFilter so an object implementing both gets
            // the EnergyFilter4 wrapper. Any other object type throws.
            switch (energyFilter)
            {
                case null:
                    Log.Developer1.Information($"No EnergyFilter present, returning {nameof(UnAvailableEnergyFilter)}.");
                    return new UnAvailableEnergyFilter();
                case IOM.IEnergyFilter4 eF4:
                    Log.Developer1.Information($"Detected IEnergyFilter4, returning {typeof(EnergyFilter4).FullName}.");
                    return new EnergyFilter4(DisposeStack, PlatformAccess, Instrument, eF4);
                case IOM.IEnergyFilter ef:
                    Log.Developer1.Information($"Detected IEnergyFilter, returning {typeof(EnergyFilter).FullName}.");
                    return new EnergyFilter(DisposeStack, PlatformAccess, Instrument, ef);
                default:
                    throw new EnergyFilterException($"'{energyFilter}' is not supported.");
            }
        }

        #region AFIS (Aberration-Free Image-Shift)

        /// <summary>
        /// Gets whether using AFIS is allowed and the system is calibrated for it
        /// </summary>
        protected bool IsAfisAllowed => AberrationFreeImageBeamShift.IsAllowed && AberrationFreeImageBeamShift.IsCalibrated;

        #endregion

        #region Helpers
        /// <summary>
        /// Initializes the beam-blanker settling time if not done already.
        /// </summary>
        private void InitializeBlankerSettlingTime()
        {
            // Repeats the caller's check, so a value is written only when none is stored yet.
            if (Instrument.OmpConfiguration.BeamBlankerUnblankSettingTime >= 0)
            {
                return;
            }

            // Talos gets its own settling-time constant; every other family gets the default
            // fast-blanker constant.
            var baseKey = Instrument.Configuration.ProductFamily == MicroscopeType.AppSuiteTALOS
                              ? Constants.TalosBeamBlankerUnBlankSettlingTimeInSeconds
                              : Constants.DefaultFastBeamBlankerUnBlankSettlingTimeInSeconds;

            Instrument.OmpConfiguration.BeamBlankerUnblankSettingTime = baseKey;
            // Saving persists the value, so later sessions find it non-negative and skip this
            // step.
            Instrument.OmpConfiguration.Save();
        }

        /// <summary>
        /// Gets the alignment file name.
        /// </summary>
        [NotNull]
        private string GetAlignmentFullFileName(string fileName)
        {
            // Example: fileName "Session1" becomes AlignmentsDirectory\Session1 followed by the
            // alignments extension, so callers pass the name without an extension.
            return Path.Combine(
                AlignmentsDirectory,
                $"{fileName}{Constants.AlignmentsFileExtension}");
        }

        /// <summary>
        /// skipSubscription is true only on the re-enable path from the change handler, which is
        /// already subscribed; attaching again would register the handler twice.
        /// </summary>
        private void EnableAFIS(bool skipSubscription = false)
        {
            AberrationFreeImageBeamShift.Enable();
            if (!skipSubscription)
            {
                AberrationFreeImageBeamShift.IsEnabledChanged += OnAberrationFreeImageBeamShiftIsEnabledChanged;
            }
        }

        private void DisableAfis()
        {
            // The handler is detached before disabling, so if Disable raises IsEnabledChanged the
            // handler is no longer there to turn AFIS back on.
            AberrationFreeImageBeamShift.IsEnabledChanged -= OnAberrationFreeImageBeamShiftIsEnabledChanged;
            AberrationFreeImageBeamShift.Disable();
        }

        private void OnAberrationFreeImageBeamShiftIsEnabledChanged(object sender, Rendario.EventArgs<bool> e)
        {
            // Only a change to disabled matters; an enable notification needs no action.
            if (e.Data)
            {
                return;
            }

            Log.Developer1.Information("AFIS was disabled, re-enabling it.");
            EnableAFIS(skipSubscription: true);
        }

        #endregion
    }
}
