// The pillar classes Column, Optics and Source create: beam stopper, aberration-free image beam shift, field emission
// sources, EnergyFilter4 and aperture mechanism.
using System;
using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.Extensions;
using Core.Shared.Utilities.Interfaces.Dispose;
using Rendario.Applications.Common.Omp.Interface;
using TemApp.OneOmp.Base;
using TemApp.OneOmp.Interfaces;
using TemApp.OneOmp.IOM4.Extensions;
using IomGunRCW;
using ISource = IomGunRCW.ISource;
using IOM = IomEnergyFilterRCW;
using IomAm = IomApertureMechanismRCW;
using OmpSourceType = Rendario.Applications.Common.Types.SourceType;

namespace TemApp.OneOmp.IOM4.Pillar
{
    /// <summary>The column's beam stopper: inserted or retracted on the server's object.</summary>
    public class BeamStopper : BeamStopperBase<IomOpticsRCW.IBeamStopper>
    {
        /// <summary>
        /// The overrides below act on the server object through the base's IOMBeamStopper.
        /// </summary>
        public BeamStopper(IDisposeStack disposeStack, IPlatformAccess platformAccess, IInstrument instrument, IomOpticsRCW.IBeamStopper iomBeamStopper)
            : base(disposeStack, platformAccess, instrument, iomBeamStopper)
        {
        }

        /// <summary>
        /// Only two states come out: Inserted when the server reports IsInserted, Retracted
        /// otherwise.
        /// </summary>
        protected override BeamStopperState State => IOMBeamStopper.IsInserted ? BeamStopperState.Inserted : BeamStopperState.Retracted;
        protected override bool IsAvailable => IOMBeamStopper.IsAvailable;
        /// <summary>
        /// Insert and Retract call the server object directly, with no IsAvailable check in this
        /// class.
        /// </summary>
        protected override void Insert() => IOMBeamStopper.Insert();
        protected override void Retract() => IOMBeamStopper.Retract();
    }

    /// <summary>Aberration-free image beam shift, switched on the optics; allowed only once calibrated.</summary>
    public class AberrationFreeImageBeamShift : AberrationFreeImageBeamShiftBase<IomOpticsRCW.IOptics2>
    {
        public AberrationFreeImageBeamShift(IDisposeStack disposeStack, IPlatformAccess platformAccess, IInstrument instrument, IConfigHelper configHelper, IomOpticsRCW.IOptics2 iomOptics)
            : base(disposeStack, platformAccess, instrument, iomOptics)
        {
            // The config helper is kept here and is not passed to the base class.
            ConfigHelper = configHelper;
        }

        protected IConfigHelper ConfigHelper { get; }
        protected override bool IsEnabled => IOMOptics.AberrationFreeImageBeamShiftEnabled;
        protected override bool IsCalibrated => IOMOptics.AberrationFreeImageBeamShiftCalibrated;
        /// <summary>
        /// Being allowed means only being calibrated, and Enable refuses when it is not.
        /// </summary>
        protected override bool IsAllowed => IsCalibrated;

        protected override void Enable()
        {
            // Example: with the calibration flag false, Enable throws OpticsException and the
            // server's enabled flag is left as it was.
            if (!IsAllowed)
            {
                throw new OpticsException("Aberration-free image beam shift is not calibrated.");
            }
            // The flag is written and the event raised only on a real change, so enabling an
            // already enabled shift raises no event.
            if (!IOMOptics.AberrationFreeImageBeamShiftEnabled)
            {
                IOMOptics.AberrationFreeImageBeamShiftEnabled = true;
                // Raised after the server flag is written, so a handler reading IsEnabled sees the
                // new value.
                RaiseIsEnabledChanged(true);
            }
        }

        protected override void Disable()
        {
            // Disabling needs no calibration; like Enable, it writes and raises IsEnabledChanged
            // only when the flag was set.
            if (IOMOptics.AberrationFreeImageBeamShiftEnabled)
            {
                IOMOptics.AberrationFreeImageBeamShiftEnabled = false;
                RaiseIsEnabledChanged(false);
            }
        }
    }

    /// <summary>The field emission gun of a server before 7.4, or of a non-cold tip.</summary>
    public class FieldEmissionSource : DisposableObjectBase, IFieldEmissionSource
    {
        /// <summary>
        /// All three dependencies are null-checked here.
        /// </summary>
        public FieldEmissionSource(IDisposeStack disposeStack, IPlatformAccess platformAccess, IInstrument instrument, ISource iomSource) : base(disposeStack)
        {
            PlatformAccess = platformAccess.ThrowWhenNull(nameof(platformAccess));
            Instrument = instrument.ThrowWhenNull(nameof(instrument));
            IOMSource = iomSource.ThrowWhenNull(nameof(iomSource));
        }

        protected IPlatformAccess PlatformAccess { get; }
        protected IInstrument Instrument { get; }
        protected ISource IOMSource { get; }

        /// <summary>
        /// Only the server's field emission type maps to FieldEmission; every other server source
        /// type is reported as Thermionic.
        /// </summary>
        public OmpSourceType Type => IOMSource.Type == enSourceType.enSourceType_FieldEmission ? OmpSourceType.FieldEmission : OmpSourceType.Thermionic;
    }

    /// <summary>A cold field emission gun reached through the server's 2 gun interface.</summary>
    public class FieldEmissionSource2 : FieldEmissionSource
    {
        /// <summary>
        /// Adds no members; the ISource2 object is stored through the base as the ISource it also
        /// is.
        /// </summary>
        public FieldEmissionSource2(IDisposeStack disposeStack, IPlatformAccess platformAccess, IInstrument instrument, ISource2 iomSource)
            : base(disposeStack, platformAccess, instrument, iomSource)
        {
        }
    }

    /// <summary>A cold field emission gun reached through the server's 2_1 gun interface (7.6 and on).</summary>
    public class FieldEmissionSource2_1 : FieldEmissionSource2
    {
        /// <summary>
        /// Likewise takes the ISource2_1 object and passes it to FieldEmissionSource2 unchanged.
        /// </summary>
        public FieldEmissionSource2_1(IDisposeStack disposeStack, IPlatformAccess platformAccess, IInstrument instrument, ISource2_1 iomSource)
            : base(disposeStack, platformAccess, instrument, iomSource)
        {
        }
    }

    /// <summary>An energy filter offering the server's 4 interface; it behaves as the plain one.</summary>
    public class EnergyFilter4 : EnergyFilter
    {
        /// <summary>
        /// The IEnergyFilter4 object is handed to the EnergyFilter base as is.
        /// </summary>
        public EnergyFilter4(IDisposeStack disposeStack, IPlatformAccess platformAccess, IInstrument instrument, IOM.IEnergyFilter4 iomEnergyFilter)
            : base(disposeStack, platformAccess, instrument, iomEnergyFilter)
        {
        }
    }

    /// <summary>A motorised aperture mechanism of the column.</summary>
    public class ApertureMechanism : DisposableObjectBase, IApertureMechanism
    {
        public ApertureMechanism(IDisposeStack disposeStack, IPlatformAccess platformAccess, IInstrument instrument, IomAm.IApertureMechanism iomApertureMechanism) : base(disposeStack)
        {
            PlatformAccess = platformAccess.ThrowWhenNull(nameof(platformAccess));
            Instrument = instrument.ThrowWhenNull(nameof(instrument));
            IOMApertureMechanism = iomApertureMechanism.ThrowWhenNull(nameof(iomApertureMechanism));
        }

        protected IPlatformAccess PlatformAccess { get; }
        protected IInstrument Instrument { get; }
        protected IomAm.IApertureMechanism IOMApertureMechanism { get; }

        /// <summary>
        /// Converted from the server's id with ToOmpApertureMechanismId on each read.
        /// </summary>
        public ApertureMechanismId Id => IOMApertureMechanism.Id.ToOmpApertureMechanismId();

        /// <summary>The server marks the C2 strip apart from its (condenser) type.</summary>
        public ApertureMechanismType Type => IOMApertureMechanism.IsC2Aperture
            ? ApertureMechanismType.C2Aperture
            : IOMApertureMechanism.Type.ToOmpApertureMechanismType();

        /// <summary>
        /// Read from the server on every get and mapped with ToOmpApertureMechanismState.
        /// </summary>
        public ApertureMechanismState State => IOMApertureMechanism.State.ToOmpApertureMechanismState();

        public IAperture SelectedAperture
        {
            get
            {
                // A mechanism with nothing selected is an error here, not a null result.
                var selected = IOMApertureMechanism.SelectedAperture
                    ?? throw new ApertureMechanismException($"Aperture mechanism '{Id}' has no aperture selected.");
                // Name and Diameter are copied into a new Aperture on each get, so the returned
                // object does not follow later changes on the server.
                return new Aperture(selected.Name, selected.Diameter);
            }
        }

        /// <summary>
        /// Read-only holder of the two copied values.
        /// </summary>
        private sealed class Aperture : IAperture
        {
            public Aperture(string name, double diameter)
            {
                Name = name;
                Diameter = diameter;
            }

            public string Name { get; }
            public double Diameter { get; }
        }
    }
}
