/*
 * Exposes the projection-side beam alignments of an IOM optics object as SizeF values for the base
 * class. Diffraction shift, image shift and magnification correction each map to one coordinate
 * (Tilt, Shift and MagnificationDependentShiftCorrection) on the image DC deflector's alignment
 * set. Every get or set looks up that deflector again through IOMAlignments.
 */
using System;
using System.Drawing;

using Core.Shared.Utilities.Extensions;

using TemApp.OneOmp.Extensions;
using TemApp.OneOmp.IOM4.Extensions;
using TemApp.OneOmp.Base;
using TemApp.OneOmp.Interfaces;

using IomOpticsRCW;

using Rendario.Applications.Common.Omp.Interface;

namespace TemApp.OneOmp.IOM4.Pillar {
    public class ProjectionAlignments : ProjectionAlignmentsBase<IOptics2> {
        /// <summary>
        /// Throws when the image DC alignment deflector does not cast to IImageDcDeflector, so any
        /// property below fails the same way.
        /// </summary>
        protected IImageDcDeflectorAlignments IOMAlignments => IOMOptics.Deflectors[enDeflector.enDeflector_ImageDcAlignment].As<IImageDcDeflector>().ThrowWhenNull(nameof(IOMAlignments)).Alignments;
        /// <summary>
        /// The setter converts the SizeF into a disposable coordinate wrapper, assigns its Object
        /// to the COM property, and the using block disposes the wrapper once the assignment
        /// returns.
        /// </summary>
        protected override SizeF DiffractionShift { get => IOMAlignments.Tilt.ToSizeF(); set { using (var crdF = value.ToCoordinateFloat()) IOMAlignments.Tilt = crdF.Object; } }
        protected override SizeF ImageShift { get => IOMAlignments.Shift.ToSizeF(); set { using (var crdF = value.ToCoordinateFloat()) IOMAlignments.Shift = crdF.Object; } }
        protected override SizeF MagnificationCorrection {
            get => IOMAlignments.MagnificationDependentShiftCorrection.ToSizeF();
            set { using (var crdF = value.ToCoordinateFloat()) IOMAlignments.MagnificationDependentShiftCorrection = crdF.Object; }
        }
        public ProjectionAlignments(Core.Shared.Utilities.Interfaces.Dispose.IDisposeStack disposeStack, IPlatformAccess platformAccess, IInstrument instrument, IOptics2 iomOptics) : base(disposeStack, platformAccess, instrument, iomOptics) { }
    }
}
