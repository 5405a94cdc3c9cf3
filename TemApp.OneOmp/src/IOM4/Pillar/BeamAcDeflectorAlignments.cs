/*
 * Exposes the tilt and shift alignments of the AC beam deflector as OMP vectors, reading and
 * writing them straight on the server's deflector alignment object. Reads convert the server
 * coordinate with ToVector. Writes convert the vector into a disposable coordinate object, assign
 * its inner object, and dispose the wrapper afterward. The explicit interface members forward to
 * protected virtual properties, so subclasses can override either direction.
 */
using Core.Shared.Utilities.Extensions;
using Core.Shared.Utilities.Interfaces;
using Core.Shared.Utilities.Interfaces.Dispose;
using Core.Shared.Utilities.Models;
using IomOpticsRCW;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Types;
using TemApp.OneOmp.Extensions;
using TemApp.OneOmp.Interfaces;

namespace TemApp.OneOmp.IOM4.Pillar
{
    /// <summary>
    /// The alignments of the AC beam deflector (the wobbler): its tilt and shift.
    /// </summary>
    public class BeamAcDeflectorAlignments : CacheableModel, Rendario.Applications.Common.Omp.Interface.IBeamAcDeflectorAlignments
    {
        protected IPlatformAccess PlatformAccess { get; }
        protected IInstrument Instrument { get; }
        protected IOptics2 IOMOptics { get; }
        protected IDeflectorAlignments IOMAlignments { get; }

        public BeamAcDeflectorAlignments(IDisposeStack disposeStack, IPlatformAccess platformAccess, IInstrument instrument, IOptics2 iomOptics, IDeflectorAlignments iomAlignments)
            : base(disposeStack)
        {
            // All four dependencies are checked for null here, so a missing one fails at
            // construction rather than on first use.
            PlatformAccess = platformAccess.ThrowWhenNull(nameof(platformAccess));
            Instrument = instrument.ThrowWhenNull(nameof(instrument));
            IOMOptics = iomOptics.ThrowWhenNull(nameof(iomOptics));
            IOMAlignments = iomAlignments.ThrowWhenNull(nameof(iomAlignments));
        }

        protected virtual IVector Tilt
        {
            get => IOMAlignments.Tilt.ToVector(false);
            // The using block disposes the converted coordinate wrapper as soon as the assignment
            // to the server returns.
            set { using (var tilt = value.ToCoordinateFloat()) { IOMAlignments.Tilt = tilt.Object; } }
        }

        protected virtual IVector Shift
        {
            get => IOMAlignments.Shift.ToVector(false);
            // Same pattern as Tilt: convert, assign the wrapped object, then dispose the wrapper.
            set { using (var shift = value.ToCoordinateFloat()) { IOMAlignments.Shift = shift.Object; } }
        }

        IVector Rendario.Applications.Common.Omp.Interface.IBeamAcDeflectorAlignments.Tilt { get => Tilt; set => Tilt = value; }
        IVector Rendario.Applications.Common.Omp.Interface.IBeamAcDeflectorAlignments.Shift { get => Shift; set => Shift = value; }
    }
}
