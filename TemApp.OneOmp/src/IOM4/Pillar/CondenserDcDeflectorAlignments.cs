using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Types;
using Rendario.SharedObjects;
using IomOpticsRCW;
using ICondenserDcDeflectorAlignments = IomOpticsRCW.ICondenserDcDeflectorAlignments;
using System;
using Core.Shared.Utilities.Extensions;
using Core.Shared.Utilities.Interfaces;
using Core.Shared.Utilities.Interfaces.Dispose;
using Core.Shared.Utilities.Interfaces.Dispatcher;
using TemApp.OneOmp.Extensions;
using TemApp.OneOmp.Interfaces;

namespace TemApp.OneOmp.IOM4.Pillar
{
    /// <seealso cref="TemApp.OneOmp.Base.CondenserDcDeflectorAlignmentsBase{IomOpticsRCW.ICondenserDcDeflectorAlignments}" />
    public class CondenserDcDeflectorAlignments : Base.CondenserDcDeflectorAlignmentsBase<ICondenserDcDeflectorAlignments>
    {
        #region Properties
        /// <summary>
        /// Gets or sets the tilt.
        /// </summary>
        /// <value>
        /// The tilt.
        /// </value>
        protected override IVector Tilt { get => IOMCondenserDcDeflectorAlignments.Tilt.ToVector(); set { using (IDisposable<Rendario.Common.gen.CoordinateFloat> tiltconvert = value.ToCoordinateFloat()) { IOMCondenserDcDeflectorAlignments.Tilt = tiltconvert.Object; } } }
        /// <summary>
        /// Gets or sets the shift.
        /// </summary>
        /// <value>
        /// The shift.
        /// </value>
        protected override IVector Shift { get => IOMCondenserDcDeflectorAlignments.Shift.ToVector(); set { using (IDisposable<Rendario.Common.gen.CoordinateFloat> tiltconvert = value.ToCoordinateFloat()) { IOMCondenserDcDeflectorAlignments.Shift = tiltconvert.Object; } } }
        /// <summary>
        /// Gets or sets the tilt pivot point.
        /// </summary>
        /// <value>
        /// The tilt pivot point.
        /// </value>
        protected override IVector TiltPivotPoint { get => IOMCondenserDcDeflectorAlignments.TiltPivotPoint.ToVector(); set { using (IDisposable<Rendario.Common.gen.CoordinateFloat> tiltconvert = value.ToCoordinateFloat()) { IOMCondenserDcDeflectorAlignments.TiltPivotPoint = tiltconvert.Object; } } }
        /// <summary>
        /// Gets or sets the shift pivot point.
        /// </summary>
        /// <value>
        /// The shift pivot point.
        /// </value>
        protected override IVector ShiftPivotPoint { get => IOMCondenserDcDeflectorAlignments.ShiftPivotPoint.ToVector(); set { using (IDisposable<Rendario.Common.gen.CoordinateFloat> tiltconvert = value.ToCoordinateFloat()) { IOMCondenserDcDeflectorAlignments.ShiftPivotPoint = tiltconvert.Object; } } }
        /// <summary>
        /// Gets or sets the lower correction.
        /// </summary>
        /// <value>
        /// The lower correction.
        /// </value>
        protected override IVector LowerCorrection { get => IOMCondenserDcDeflectorAlignments.LowerCorrection.ToVector(); set { using (IDisposable<Rendario.Common.gen.CoordinateFloat> tiltconvert = value.ToCoordinateFloat()) { IOMCondenserDcDeflectorAlignments.LowerCorrection = tiltconvert.Object; } } }
        /// <summary>
        /// Gets or sets the tilt offset.
        /// </summary>
        /// <value>
        /// The tilt offset.
        /// </value>
        protected override IVector TiltOffset { get => IOMCondenserDcDeflectorAlignments.TiltOffset.ToVector(); set { using (IDisposable<Rendario.Common.gen.CoordinateFloat> tiltconvert = value.ToCoordinateFloat()) { IOMCondenserDcDeflectorAlignments.TiltOffset = tiltconvert.Object; } } }
        #endregion

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="CondenserDcDeflectorAlignments"/> class.
        /// </summary>
        /// <param name="disposeStack">The dispose stack.</param>
        /// <param name="platformAccess">The platform access.</param>
        /// <param name="instrument">The instrument.</param>
        /// <param name="iomCondenserDcDeflectorAlignments">The IOM condenser dc deflector alignments.</param>
        public CondenserDcDeflectorAlignments(IDisposeStack disposeStack, IPlatformAccess platformAccess, IInstrument instrument, ICondenserDcDeflectorAlignments iomCondenserDcDeflectorAlignments) : base(disposeStack, platformAccess, instrument, iomCondenserDcDeflectorAlignments)
        {
        }
        #endregion
    }
}
