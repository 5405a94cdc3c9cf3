using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Types;
using Rendario.SharedObjects;
using IomOpticsRCW;
using System;
using System.Collections.Generic;
using System.Drawing;
using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.Extensions;
using Core.Shared.Utilities.Interfaces;
using Core.Shared.Utilities.Interfaces.Dispose;
using Core.Shared.Utilities.Interfaces.Dispatcher;
using TemApp.OneOmp.Extensions;
using TemApp.OneOmp.Generic.Pillar;
using TemApp.OneOmp.IOM4.Extensions;
using TemApp.OneOmp.Interfaces;
using InterfGeneric = TemApp.OneOmp.Generic;

namespace TemApp.OneOmp.IOM4.Pillar
{
    /// <summary>
    /// Represents OptaTEM IOM 4  column.
    /// </summary>
    public class Column : Base.ColumnBase<IomCoreRCW.IColumn3>
    {
        // Helper properties to save always doing casts
        /// <summary>
        /// The IOM column supporting scan rotation
        /// </summary>
        protected IColumn2_2 IOMColumn2_2 => IOMColumn.Column.As<IColumn2_2>().ThrowWhenNull(nameof(IOMColumn2_2));

        /// <summary>
        /// The Optics supporting scan rotation
        /// </summary>
        protected IOptics2 IOMOptics2 => IOMColumn.Optics.As<IOptics2>().ThrowWhenNull(nameof(IOMOptics2));

        /// <summary>
        /// The IOM source
        /// </summary>
        protected IomGunRCW.ISource IOMSource => IOMColumn.Source.As<IomGunRCW.ISource>().ThrowWhenNull(nameof(IOMSource));

        /// <summary>
        /// The IOM Stage
        /// </summary>
        protected IomStageRCW.IStage IOMStage => IOMColumn.Stage.As<IomStageRCW.IStage>().ThrowWhenNull(nameof(IOMStage));

        /// <summary>
        /// The IOM beamstopper
        /// </summary>
        protected override Rendario.Applications.Common.Omp.Interface.IBeamStopper BeamStopper => CacheProperty(() => GetSupportedBeamStopper(IOMColumn2_2.BeamStopper));

        #region PropertySetting

        /// <summary>
        /// The source
        /// </summary>
        protected override ISource Source =>
            CacheProperty(() => new Source(DisposeStack, PlatformAccess, this.Instrument, IOMSource));

        /// <summary>
        /// The optics
        /// </summary>
        protected override Rendario.Applications.Common.Omp.Interface.IOptics Optics =>
             CacheProperty(() => new Optics(DisposeStack, this.Instrument, PlatformAccess, IOMColumn2_2, IOMOptics2, IOMEnergyFilter));

        /// <summary>
        /// The stage
        /// </summary>
        protected override IStage Stage =>
             CacheProperty(() => new Stage(DisposeStack, this.Instrument, PlatformAccess, IOMStage));

        /// <summary>
        /// The apertures
        /// </summary>
        protected override IEnumerable<IApertureMechanism> ApertureMechanisms =>
             CacheProperty(() =>
         {
             // Returned as a list even when empty, so callers can enumerate it without a null
             // check.
             var apertureMechanisms = new List<IApertureMechanism>();
             // Without automatic apertures the IOM mechanisms are never touched and no
             // ApertureMechanism wrappers are created.
             if (!Instrument.Configuration.AutomaticAperturesAvailable)
             {
                 return apertureMechanisms;
             }

            // The COM collection is untyped, so the foreach casts each element; an element of
            // another type throws InvalidCastException.
            foreach (IomApertureMechanismRCW.IApertureMechanism iomApertureMechanism in IOMColumn.ApertureMechanisms)
             {
                 // Each wrapper is handed this column's dispose stack, so its lifetime ends with
                 // the column's.
                 apertureMechanisms.Add(new ApertureMechanism(DisposeStack, PlatformAccess, this.Instrument, iomApertureMechanism));
             }

            return apertureMechanisms;
         });
        #endregion PropertySetting
        #region Access to IOM section

        /// <summary>
        /// The full scan field of view
        /// </summary>
        protected override Vector FullScanFieldOfViewAsVector
        {
            // The setter and the FullScanFieldOfView property read and write the same IOM value,
            // as a vector here and as a size there.
            get => IOMOptics2.GetFullScanFieldOfView().ToTNUVector();
            set
            {
                // The converted coordinate is disposed once the IOM call returns, so the IOM side
                // must not keep a reference to it past this call.
                using (IDisposable<Rendario.Common.gen.CoordinateFloat> fullScanFieldOfView = value.ToCoordinateFloat())
                {
                    IOMOptics2.SetFullScanFieldOfView(fullScanFieldOfView.Object);
                }
            }
        }
        /// <summary>
        /// Supports old Clients
        /// </summary>
        protected override SizeF FullScanFieldOfView
        {
            get => IOMOptics2.GetFullScanFieldOfView().ToSizeF();
            set
            {
                using (IDisposable<Rendario.Common.gen.CoordinateFloat> fullScanFieldOfView = value.ToCoordinateFloat())
                {
                    IOMOptics2.SetFullScanFieldOfView(fullScanFieldOfView.Object);
                }
            }
        }
        /// <summary>
        /// Gets or sets the optics column mode.
        /// </summary>
        protected override ColumnMode Mode
        {
            get => IOMColumn2_2.GetMode().ToColumnMode();
            set
            {
                // The current IOM mode is read and modified rather than built fresh, so mode
                // fields that the value does not cover keep their present settings.
                IColumnMode2 mode = IOMColumn2_2.GetMode();
                mode.UpdateIomColumnMode(value);
                // The modified mode only takes effect once it is written back.
                IOMColumn2_2.SetMode(mode);
            }
        }

        /// <summary>
        /// Gets or sets the scan rotation.
        /// </summary>
        /// <value>
        /// The scan rotation.
        /// </value>
        protected override double ScanRotation
        {
            get => IOMColumn2_2.GetScanRotation();
            set => IOMColumn2_2.SetScanRotation(value);
        }

        /// <summary>
        /// Gets or sets a value indicating whether  [shutter override is on].
        /// </summary>
        /// <value>
        ///   <c>true</c> if  [shutter override is on]; otherwise, <c>false</c>.
        /// </value>
        protected override bool ShutterOverrideOn
        {
            get => IOMColumn2_2.ShutterOverrideOn;
            set => IOMColumn2_2.ShutterOverrideOn = value;
        }

        #endregion Access to IOM section

        #region Constructors and Destructor

        /// <summary>
        /// Gets the supported beam stopper for TEM 1 Optics Interface.
        /// </summary>
        /// <param name="beamStopper">The beam stopper object.</param>
        /// <returns>The supported type.</returns>
        /// <exception cref="BeamStopperException">null</exception>
        protected virtual Rendario.Applications.Common.Omp.Interface.IBeamStopper GetSupportedBeamStopper(object beamStopper)
        {
            // A missing beam stopper gives an UnAvailableBeamStopper rather than null, so callers
            // never have to test for null.
            switch (beamStopper)
            {
                case null:
                    Log.Developer1.Information(
                        "No BeamStopper present, returning UnAvailableBeamStopper.");
                    return new UnAvailableBeamStopper();
                case IomOpticsRCW.IBeamStopper columnBeamStopper:
                    Log.Developer1.Information(
                        $"Detected IBeamStopper, returning {typeof(BeamStopper).FullName}.");
                    return new BeamStopper(DisposeStack, PlatformAccess, this.Instrument, columnBeamStopper);
                // Any COM object that does not implement IomOpticsRCW.IBeamStopper is rejected
                // rather than wrapped.
                default:
                    throw new BeamStopperException(
                        $"'{beamStopper}' is not supported.");
            }
        }

        /// <summary>
        /// Initializes a new instance of the IomColumn class.
        /// </summary>
        /// <param name="iomColumn3">The iom column object.</param>
        /// <param name="iomEnergyFilter">The IOM Energy Filter object.</param>
        public Column(IDisposeStack disposeStack, IInstrument instrument, IPlatformAccess platformAccess,
            IomCoreRCW.IColumn3 iomColumn3, object iomEnergyFilter = null) :
            base(disposeStack, instrument, platformAccess, iomColumn3, iomEnergyFilter)
        {
            // Events come from the IColumn2_2 interface; if the COM object does not expose the
            // event interface, construction fails here instead of later missing mode changes.
            var iomColumn2Events = IOMColumn2_2.As<IColumn2Events_Event>().ThrowWhenNull("IOMIColumn2Events");
            // Subscribing in the constructor means mode changes are reported from the moment the
            // object exists.
            SubscribeToEvents(iomColumn2Events);
        }

        #endregion Constructors and Destructor

        #region Methods

        /// <summary>
        /// Gets the full scan field of view range for the current optics mode.
        /// </summary>
        /// <returns></returns>
        protected override FieldOfViewRange GetFullScanFieldOfViewRangeForCurrentMode()
        {
            return GetFieldOfViewRangeWithSize(IOMColumn2_2.GetMode());
        }
        /// <summary>
        /// Gets the full scan field of view range.
        /// </summary>
        /// <param name="optics">The optics.</param>
        /// <returns></returns>
        protected override FieldOfViewRange GetFullScanFieldOfViewRange(Rendario.SharedObjects.Optics optics)
        {
            // The range is asked for the mode that the optics would give, built on a copy of the
            // current mode, and nothing is written to the column.
            return GetFieldOfViewRangeWithVector(IOMColumn2_2.GetMode().UpdateIomColumnMode(optics));
        }

        /// <summary>
        /// Sets the mode.
        /// </summary>
        /// <param name="optics">The optics.</param>
        protected override void SetMode(Rendario.SharedObjects.Optics optics)
        {
            // The mode is read, changed and written back in one statement, keeping the fields that
            // the optics do not set.
            IOMColumn2_2.SetMode(IOMColumn2_2.GetMode().UpdateIomColumnMode(optics));
        }


        /// <summary>
        /// Returns the range as SizeF values, for older clients; requestFulfilled is passed on as
        /// the IOM returned it.
        /// </summary>
        FieldOfViewRange GetFieldOfViewRangeWithSize(IColumnMode2 mode)
        {
            IOMOptics2.GetFullScanFieldOfViewRange(
                mode,
                out Rendario.Common.gen.CoordinateFloat iomMinSfov,
                out Rendario.Common.gen.CoordinateFloat iomMaxSfov,
                out var requestFulfilled);

            return new FieldOfViewRange(
                        iomMinSfov.ToSizeF(),
                        iomMaxSfov.ToSizeF(),
                        requestFulfilled);
        }

        /// <summary>
        /// Same IOM query as GetFieldOfViewRangeWithSize, but the range is returned as vectors.
        /// </summary>
        FieldOfViewRange GetFieldOfViewRangeWithVector(IColumnMode2 mode)
        {
            IOMOptics2.GetFullScanFieldOfViewRange(
                mode,
                out Rendario.Common.gen.CoordinateFloat iomMinSfov,
                out Rendario.Common.gen.CoordinateFloat iomMaxSfov,
                out var requestFulfilled);

            return new FieldOfViewRange(
                        iomMinSfov.ToTNUVector(),
                        iomMaxSfov.ToTNUVector(),
                        requestFulfilled);

        }

        #endregion Methods
        #region Event handling

        private void SubscribeToEvents(IColumn2Events_Event events)
        {
            // The unsubscribe action is pushed onto the dispose stack, so the handler is detached
            // when the stack is disposed and does not keep this object alive through COM.
            DisposeStack.Push(
                events.Associate(
                    v => v.ColumnModeChanged += OnColumnModeChanged,
                    v => v.ColumnModeChanged -= OnColumnModeChanged
                    ));
        }

        private void OnColumnModeChanged(IColumnMode2 mode)
        {
            // The IOM mode is converted to the platform's column mode before being raised to
            // listeners.
            RaiseColumnModeChanged(mode.ToOmpColumnMode());
        }

        #endregion Event handling
    }
}
