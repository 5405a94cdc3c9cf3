/*
 * Adapts an illumination base class to one column and optics device pair by implementing each
 * abstract member as a read or write of lens, deflector, stigmator, alignment or mode values on
 * IOMColumn and IOMOptics. Mode-related members share one pattern: fetch the whole column mode
 * with GetMode, change a few fields, and write it back with SetMode, so the other fields keep
 * their values. Coordinate values pass through ToCoordinateFloat wrappers that are disposed right
 * after assignment. The configured condenser lens system gates several members, defocus access
 * mostly runs inside enStemFocusStrategy.Do, and aperture data comes from the instrument's
 * aperture mechanisms with a default fallback.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Types;
using Rendario.SharedObjects;
using IomOpticsRCW;
using Core.Shared.Utilities.Extensions;
using TemApp.OneOmp.Base;
using TemApp.OneOmp.Extensions;
using TemApp.OneOmp.Interfaces;
using TemApp.OneOmp.IOM4.Extensions;
using Core.Shared.Utilities.Interfaces;
using Core.Shared.Utilities.Interfaces.Dispose;
using Core.Shared.Utilities.Interfaces.Dispatcher;
using PointD = Rendario.Types.PointD;

namespace TemApp.OneOmp.IOM4.Pillar
{
    public class Illumination : IlluminationBase<IColumn2_2, IOptics2>
    {
        /// <summary>
        /// The last logged field of view, cached so the same value is not logged repeatedly.
        /// </summary>
        private double LastFovVectorX { get; set; }

        #region Convenience properties to access devices

        /// <summary>
        /// Each device accessor fetches its device from IOMOptics again on every read, casts it
        /// with As and hands the result to ThrowWhenNull tagged with the accessor's name. Nothing
        /// is cached here, so every property below that uses an accessor repeats the lookup on each
        /// get or set.
        /// </summary>
        protected IBeamDcDeflector IOMBeamDcDeflector => IOMOptics.Deflectors[enDeflector.Beam].As<IBeamDcDeflector>().ThrowWhenNull(nameof(IOMBeamDcDeflector));

        protected IC2Lens IOMC2Lens => IOMOptics.Lenses[enLens.TwoCondenserLens].As<IC2Lens>().ThrowWhenNull(nameof(IOMC2Lens));

        protected IC3Lens IOMC3Lens => IOMOptics.Lenses[enLens.ThreeCondenserLens].As<IC3Lens>().ThrowWhenNull(nameof(IOMC3Lens));

        protected IMiniCondenserLens IOMMiniCondenserLens => IOMOptics.Lenses[enLens.MiniCondenserLens].As<IMiniCondenserLens>().ThrowWhenNull(nameof(IOMMiniCondenserLens));

        protected IGunDcDeflector IOMGunDcDeflector => IOMOptics.Deflectors[enDeflector.Gun].As<IGunDcDeflector>().ThrowWhenNull(nameof(IOMGunDcDeflector));

        #endregion

        #region Abstract base cass abstract members

        /// <summary>
        /// The device index is an int and the base member a uint, so a negative index would wrap to
        /// a large value on read, and a value above int.MaxValue would turn negative on write.
        /// </summary>
        protected override uint SpotSizeIndex
        {
            get { return (uint)IOMOptics.SpotSizeIndex; }
            set { IOMOptics.SpotSizeIndex = (int)value; }
        }

        protected override double Intensity
        {
            get { return  IOMOptics.Intensity; }
            set { IOMOptics.Intensity = value; }
        }

        protected override bool IsIntensityZoomAllowed
        {
            get
            {
                // To check if intensity zoom is possible in two condenser lens instrument, we also 
                // need to check IlluminationFreeSubMode i.e whether condenser mode is spot/parallel.
                if(Instrument.Configuration.CondenserLensSystem == CondenserLensSystem.TwoCondenserLens)
                {
                    return Instrument.Column.Optics.Illumination.CondenserMode == CondenserMode.Parallel;
                }

                // On every other condenser lens system the availability reported by the column
                // alone decides.
                return IOMColumn.ZoomModeAvailable;
            }
        }

        protected override bool IsIntensityZoomEnabled
        {
            get { return IOMColumn.GetMode().ZoomMode == enZoomMode.Zoom; }
            set
            {
                // The whole mode is read first and only ZoomMode is changed, so writing it back
                // leaves probe, illumination and projector settings as they were; false selects
                // ManualIntensity rather than clearing zoom.
                var mode = IOMColumn.GetMode();
                mode.ZoomMode = value ? enZoomMode.Zoom : enZoomMode.ManualIntensity;
                IOMColumn.SetMode(mode);
            }
        }

        protected override double IlluminatedAreaDiameter
        {
            get
            {
                // Spot mode has no illuminated area, so the getter reports 0 and the setter throws
                // instead of writing. The mode is taken from
                // Instrument.Column.Optics.Illumination, not from this object's own CondenserMode
                // member.
                if(Instrument.Column.Optics.Illumination.CondenserMode == CondenserMode.Spot)
                {
                    return 0;
                }

                return IOMOptics.IlluminatedAreaDiameter;
            }

            set
            {
                if(Instrument.Column.Optics.Illumination.CondenserMode == CondenserMode.Spot)
                {
                    throw new IlluminationException("Not possible to set illuminated area diameter in 2 condenser mode.");
                }

                IOMOptics.IlluminatedAreaDiameter = value;
            }
        }

        /// <summary>
        /// The minimum and maximum are the device limits for a parallel beam only; nothing here
        /// clamps a written diameter to them.
        /// </summary>
        protected override double IlluminatedAreaDiameterMin => IOMOptics.MinimumIlluminatedAreaDiameterForParallelBeam;

        protected override double IlluminatedAreaDiameterMax => IOMOptics.MaximumIlluminatedAreaDiameterForParallelBeam;

        protected override SizeF BeamAlignmentTilt
        {
            get
            {
                return IOMBeamDcDeflector.Alignments.Tilt.ToSizeF();
            }

            set
            {
                // The converted coordinate wrapper is disposed as soon as the assignment returns;
                // the other SizeF, Vector and PointD setters below follow the same pattern.
                using (var position = value.ToCoordinateFloat())
                {
                    IOMBeamDcDeflector.Alignments.Tilt = position.Object;
                }
            }
        }

        protected override SizeF BeamTiltPivotPoint
        {
            get
            {
                return IOMBeamDcDeflector.Alignments.TiltPivotPoint.ToSizeF();
            }

            set
            {
                using (var position = value.ToCoordinateFloat())
                {
                    IOMBeamDcDeflector.Alignments.TiltPivotPoint = position.Object;
                }
            }
        }

        protected override SizeF BeamShiftPivotPoint
        {
            get
            {
                return IOMBeamDcDeflector.Alignments.ShiftPivotPoint.ToSizeF();
            }

            set
            {
                using (var position = value.ToCoordinateFloat())
                {
                    IOMBeamDcDeflector.Alignments.ShiftPivotPoint = position.Object;
                }
            }
        }

        protected override SizeF BeamDeflectionPerpendicularCorrection
        {
            get
            {
                return IOMBeamDcDeflector.Alignments.PerpendicularCorrection.ToSizeF();
            }

            set
            {
                using (var position = value.ToCoordinateFloat())
                {
                    IOMBeamDcDeflector.Alignments.PerpendicularCorrection = position.Object;
                }
            }
        }

        protected override SizeF BeamLowerCorrection
        {
            get
            {
                return IOMBeamDcDeflector.Alignments.LowerCorrection.ToSizeF();
            }

            set
            {
                using (var position = value.ToCoordinateFloat())
                {
                    IOMBeamDcDeflector.Alignments.LowerCorrection = position.Object;
                }
            }
        }

        protected override double BeamConvergence
        {
            get
            {
                return IOMOptics.ProbeConvergenceSemiAngle;
            }

            set
            {
                IOMOptics.ProbeConvergenceSemiAngle = value;
            }
        }

        /// <summary>
        /// The device range is converted to RangeData so callers can check a convergence semi-angle
        /// before writing BeamConvergence.
        /// </summary>
        protected override RangeData<double> BeamConvergenceRange => IOMOptics.ProbeConvergenceSemiAngleRange.ToRangeData();

        protected override ProbeMode ProbeMode
        {
            get
            {
                return IOMColumn.GetMode().ProbeMode.ToOmpProbeMode();
            }
            set
            {
                // Read-modify-write of the mode, so only the probe mode changes.
                var mode = IOMColumn.GetMode();
                mode.ProbeMode = value.ToIomProbeMode();
                IOMColumn.SetMode(mode);
            }
        }

        protected override IlluminationMode IlluminationMode
        {
            get
            {
                var mode = IOMColumn.GetMode();
                // The free sub mode is passed along because the mapped illumination mode depends
                // on both device fields.
                return mode.IlluminationMode.ToOmpIlluminationMode(mode.IlluminationFreeSubMode);
            }
            set
            {
                var mode = IOMColumn.GetMode();
                (mode.IlluminationMode, mode.IlluminationProbeSubMode, mode.IlluminationFreeSubMode) = value.ToIomIlluminationMode();

                IOMColumn.SetMode(mode);
            }
        }


        protected override CondenserMode CondenserMode
        {
            get
            {
                // A one-condenser-lens instrument is always reported as Spot, whatever the column
                // mode says.
                if(Instrument.Configuration.CondenserLensSystem == CondenserLensSystem.OneCondenserLens)
                {
                    return CondenserMode.Spot;
                }

                return IOMColumn.GetMode().IlluminationFreeSubMode.ToOmpCondenserMode();
            }

            set
            {
                // On a one-lens system the setter accepts only Spot, as a no-op, and throws for
                // any other value; nothing is written to the column.
                if(Instrument.Configuration.CondenserLensSystem == CondenserLensSystem.OneCondenserLens)
                {
                    if (value == CondenserMode.Spot)
                    {
                        return;
                    }

                    throw new IlluminationException(string.Format("Unsupported condenser mode '{0}'.", value));
                }

                var mode = IOMColumn.GetMode();
                (mode.IlluminationMode, mode.IlluminationProbeSubMode, mode.IlluminationFreeSubMode) = value.ToIomCondenserMode(mode);

                IOMColumn.SetMode(mode);
            }
        }

        protected override CondenserSubMode CondenserSubMode
        {
            get
            {
                // On a one-lens system C3Active is the only reported sub mode and the only one the
                // setter accepts, again without writing anything.
                if(Instrument.Configuration.CondenserLensSystem == CondenserLensSystem.OneCondenserLens)
                { 
                    return CondenserSubMode.C3Active; 
                }

                return IOMColumn.GetMode().IlluminationFreeSubMode.ToOmpCondenserSubMode();
            }

            set
            {
                if(Instrument.Configuration.CondenserLensSystem == CondenserLensSystem.OneCondenserLens)
                {
                    if (value == CondenserSubMode.C3Active)
                    {
                        return;
                    }

                    throw new IlluminationException("Not possible to switch off/on C2 or C3 lens on a two lens system");
                }

                var mode = IOMColumn.GetMode();

                (mode.IlluminationMode, mode.IlluminationProbeSubMode, mode.IlluminationFreeSubMode) = value.ToIomCondenserSubMode(mode.ColumnOperatingMode);

                IOMColumn.SetMode(mode);
            }
        }

        protected override double StemMagnification
        {
            get
            {
                var mode = IOMColumn.GetMode();

                // In TEM projector mode the projection system's magnification is returned; in any
                // other projector mode it is derived from the scan field of view.
                if(mode.ProjectorMode == enProjectorMode.TEM)
                {
                    return Instrument.Column.Optics.Projection.Magnification;
                }

                Vector nominalFullScanFieldOfView = IOMOptics.NominalFullScanFieldOfView.ToVector();

                // Magnification is inversely proportional to the field of view width: halving X
                // doubles the result. An X of 0 gives a non-finite double instead of an exception.
                double magnification = Constants.MagnificationFovFactor / nominalFullScanFieldOfView.X;
            
                LogFieldOfView(nominalFullScanFieldOfView, magnification);
                return magnification;
            }

            set
            {
                var mode = IOMColumn.GetMode();

                // Unlike the getter, which derives a value in any non-TEM mode, the setter acts
                // only in STEM mode and otherwise returns silently.
                if (mode.ProjectorMode != enProjectorMode.STEM)
                {
                    return;
                }

                // The field of view is made square: for a value of 1000, x = 0.1 / 1000 = 0.0001
                // and y is set to the same. A value of 0 gives infinity.
                var fovCoordinates = new Rendario.Common.gen.CoordinateFloatClass { x = 0.1 / value };

                fovCoordinates.y = fovCoordinates.x;

                IOMOptics.NominalFullScanFieldOfView = fovCoordinates;

                // The COM coordinate object is released explicitly once the optics has been given
                // it.
                COMUtils.ReleaseCOMInstance(fovCoordinates);
            }
        }

        protected override uint StemMagnificationIndex
        {
            get
            {
                var mode = IOMColumn.GetMode();
                // Outside TEM projector mode the index reads as 0 and writes are ignored.
                if (mode.ProjectorMode != enProjectorMode.TEM)
                {
                    return 0;
                }

                return Instrument.Column.Optics.Projection.MagnificationIndex;
            }

            set
            {
                var mode = IOMColumn.GetMode();

                if (mode.ProjectorMode == enProjectorMode.TEM)
                {
                    Instrument.Column.Optics.Projection.MagnificationIndex = value;
                }
            }
        }

        /// <summary>
        /// Presence is probed by indexing the stigmator collection: any exception counts as absent.
        /// The result is wrapped in CacheProperty, so the probe need not run on every read.
        /// </summary>
        protected override bool HasCondenserStigmator => CacheProperty(() =>
        {
            try
            {
                var dummy = IOMOptics.Stigmators[enStigmator.Condenser2];
                return true;
            }
            catch
            {
                return false;
            }
        });

        protected override PointD CondenserStigmator
        {
            get
            {
                // Indexing the Condenser2 stigmator is the same access that HasCondenserStigmator
                // probes, so on instruments where that probe fails this getter and setter can
                // throw.
                return IOMOptics.Stigmators[enStigmator.Condenser2].InputValue.ToPointD();
            }
            set
            {
                using (var position = value.ToCoordinateFloat())
                {
                    IOMOptics.Stigmators[enStigmator.Condenser2].InputValue = position.Object;
                }
            }
        }

        protected override double CondenserCalibration => IOMOptics.Alignments.CondenserCalibration;

        /// <summary>
        /// Gets the aperture size
        /// </summary>
        /// <param name="id"></param>
        /// <returns>Returns Zero if the aperture name is None.</returns>
        protected override double GetApertureSize(ApertureMechanismId id)
        {
            // Each call looks up the aperture mechanism again, so name and size fetched separately
            // may come from different moments if the aperture changes in between.
            return GetApertureNameAndSize(id).size;
        }

        protected override string GetApertureName(ApertureMechanismId id)
        {
            return GetApertureNameAndSize(id).name;
        }

        protected override double C3ImageDistParallel => IOMC3Lens.Alignments.ImageDistanceParallel;

        protected override double C3ImageDistParallelOffset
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

        protected override double MiniCondenser
        {
            get
            {
                var miniCondenserValue = IOMMiniCondenserLens.Alignments.InputValue;

                // Convert the actual (and direct) value of the Mini Condenser to a 'UI' value.
                // In Spot mode, both of these are the same.
                // In Parallel mode, the value has to be inverted.
                if (ProbeMode == ProbeMode.Parallel)
                {
                    miniCondenserValue *= -1;  // This will invert the value.
                }

                return miniCondenserValue;
            }
            set
            {
                // The setter applies the same inversion as the getter, so in Parallel mode a UI
                // value of 0.3 is stored as -0.3 and reads back as 0.3, provided the probe mode
                // does not change in between.
                if(ProbeMode == ProbeMode.Parallel)
                {
                    IOMMiniCondenserLens.Alignments.InputValue = value * -1;
                }
                else
                {
                    IOMMiniCondenserLens.Alignments.InputValue = value;
                }
            }
        }

        protected override double StemIntensity
        {
            get
            {
                // The defocus is read and written under the StemIntensity strategy.
                return enStemFocusStrategy.StemIntensity.Do(IOMColumn, () => { return IOMOptics.Defocus; });
            }

            set
            {
                // The lambda returns the assigned value only to fit the value-returning delegate;
                // the setter discards it.
                enStemFocusStrategy.StemIntensity.Do(IOMColumn, () => { return IOMOptics.Defocus = value; });
            }
        }

        protected override double C2LensPercentage => IOMC2Lens.OutputValue;

        protected override double C3LensPercentage
        {
            get
            {
                // On a one-lens system 0.0 is returned without touching the C3 lens accessor.
                if (Instrument.Configuration.CondenserLensSystem == CondenserLensSystem.OneCondenserLens)
                {
                    return 0.0;
                }

                return IOMC3Lens.OutputValue;
            }
        }

        protected override double IntensityForMinimalProbe => IOMOptics.IntensityForMinimalProbe;

        protected override double IntensityListValue
        {
            get
            {
                return IOMOptics.Alignments.IntensityList;
            }

            set
            {
                IOMOptics.Alignments.IntensityList = value;
            }
        }

        protected override C2CrossoverMode C2Crossover
        {
            get
            {
                return IOMColumn.GetMode().IlluminationProbeSubMode.ToOmpC2CrossoverMode();
            }
            set
            {
                // Setting the crossover also forces Parallel illumination and the Image free sub
                // mode, so a single write can switch the whole illumination mode, not just the
                // probe sub mode.
                var mode = IOMColumn.GetMode();
                mode.IlluminationMode = enIlluminationMode_e.Parallel;
                mode.IlluminationFreeSubMode = enIlluminationFreeSubMode.Image;
                mode.IlluminationProbeSubMode = value.ToIomIlluminationProbeSubMode();

                IOMColumn.SetMode(mode);
            }
        }

        protected override Vector AlignGunTilt
        {
            get
            {
                return IOMGunDcDeflector.Alignments.Tilt.ToVector();
            }

            set
            {
                using (var temppt = value.ToCoordinateFloat())
                {
                    IOMGunDcDeflector.Alignments.Tilt = temppt.Object;
                }
            }
        }

        protected override Vector AlignGunShift
        {
            get
            {
                return IOMGunDcDeflector.Alignments.Shift.ToVector();
            }

            set
            {
                using (var shift = value.ToCoordinateFloat())
                {
                    IOMGunDcDeflector.Alignments.Shift = shift.Object;
                }
            }
        }

        protected override Vector GunTiltPivotPoint
        {
            get
            {
                return IOMGunDcDeflector.Alignments.TiltPivotPoint.ToVector();
            }

            set
            {
                using (var tiltPivotPoint = value.ToCoordinateFloat())
                {
                    IOMGunDcDeflector.Alignments.TiltPivotPoint = tiltPivotPoint.Object;
                }
            }
        }

        /// <summary>
        /// Intensity focus and defocus are reported as available unconditionally on this device
        /// pair.
        /// </summary>
        protected override bool IsIntensityFocusAvailable => true;

        protected override double IntensityFocus
        {
            get
            {
                return IOMOptics.StemFocus.GetIntensityFocus();
            }
            set
            {
                IOMOptics.StemFocus.SetIntensityFocus(value);
            }
        }

        protected override bool IsIntensityDeFocusAvailable => true;

        protected override double IntensityDeFocus
        {
            get
            {
                return IOMOptics.StemFocus.GetIntensityDefocus();
            }
            set
            {
                IOMOptics.StemFocus.SetIntensityDefocus(value);
            }
        }

        protected override Vector SpotList
        {
            get
            {
                return (IOMGunDcDeflector.Alignments.SpotList).ToVector();
            }

            set
            {
                using (var vector = value.ToCoordinateFloat())
                {
                    IOMGunDcDeflector.Alignments.SpotList = vector.Object;
                }
            }
        }

        protected override StemFocusMechanism StemFocusStrategy
        {
            get
            {
                return IOMColumn.StemFocusStrategy.ToOmpStemFocusMechanism();
            }

            set
            {
                // Null is passed as the current strategy here, whereas the mechanism-based defocus
                // methods below pass the column's present strategy.
                IOMColumn.StemFocusStrategy = value.ToIomStemFocusStrategy(null);
            }
        }

        protected override bool HasGunStigmator => CacheProperty(() =>
        {
            try
            {
                var dummy = IOMOptics.Stigmators[enStigmator.Gun];
                return true;
            }
            catch
            {
                return false;
            }
        });

        protected override PointD GunStigmator
        {
            get
            {
                return IOMOptics.Stigmators[enStigmator.Gun].InputValue.ToPointD();
            }
            set
            {
                using (var position = value.ToCoordinateFloat())
                {
                    IOMOptics.Stigmators[enStigmator.Gun].InputValue = position.Object;
                }
            }
        }

        protected override SizeF BeamShift
        {
            get
            {
                return IOMBeamDcDeflector.RawShift.ToSizeF();
            }

            set
            {
                using (var deflection = value.ToCoordinateFloat())
                {
                    IOMBeamDcDeflector.RawShift = deflection.Object;
                }
            }
        }

        protected override SizeF BeamAlignmentShift
        {
            get
            {
                return IOMBeamDcDeflector.Alignments.Shift.ToSizeF();
            }

            set
            {
                using (var position = value.ToCoordinateFloat())
                {
                    IOMBeamDcDeflector.Alignments.Shift = position.Object;
                }
            }
        }

        #endregion

        public Illumination(IDisposeStack disposeStack, IPlatformAccess platformAccess, Rendario.Applications.Common.Omp.Interface.IInstrument instrument, IColumn2_2 iomColumn, IOptics2 iomOptics)
            : base(disposeStack, platformAccess, instrument, iomColumn, iomOptics)
        {
        }

        /// <summary>
        /// Focus and Defocus are separate optics values; these plain accessors touch them directly
        /// without any focus strategy.
        /// </summary>
        protected override double GetStemFocus() => IOMOptics.Focus;

        protected override RangeData<int> GetSpotSizeRange() => new RangeData<int>(IOMOptics.MinSpotSizeIndex, IOMOptics.MaxSpotSizeIndex);

        protected override void ChangeStemIntensity(double intensityChange)
        {
            // The change is relative: Defocus is read, the change added and the sum written back
            // under the StemIntensity strategy, so 2.0 with a change of -0.5 becomes 1.5. The
            // optics is held in a local so both the read and the write go through the same object.
            enStemFocusStrategy.StemIntensity.Do(IOMColumn, () =>
                {
                    var optics = IOMOptics;
                    return optics.Defocus = optics.Defocus + intensityChange;
                });
        }

        protected override void SetStemDeFocus(double value, StemFocusMechanism mechanism) =>
            mechanism.ToIomStemFocusStrategy(IOMColumn.StemFocusStrategy).Do(IOMColumn, () => { return IOMOptics.Defocus = value; });

        protected override double GetStemDeFocus(StemFocusMechanism mechanism) =>
            mechanism.ToIomStemFocusStrategy(IOMColumn.StemFocusStrategy).Do(IOMColumn, () => { return IOMOptics.Defocus; });

        protected override void SetStemDeFocus(double value) => IOMOptics.Defocus = value;

        protected override double GetStemDeFocus() => IOMOptics.Defocus;

        protected override void SetStemFocus(double value) => IOMOptics.Focus = value;

        private void LogFieldOfView(Vector nominalFullScanFieldOfView, double magnification)
        {
            // Logging is skipped while X compares equal to the last logged value. LastFovVectorX
            // starts at 0, so a first X that compares equal to 0 is never logged.
            if (Rendario.Applications.Common.Omp.Interface.HelperClasses.Compare.Double(nominalFullScanFieldOfView.X, LastFovVectorX) == 0)
            {
                return;
            }

            Log.Developer2.Information(nameof(StemMagnification), $"Getting nominal field of view {nominalFullScanFieldOfView.X:G6} results in magnification {magnification:G6}");

            LastFovVectorX = nominalFullScanFieldOfView.X;
        }

        private (string name, double size) GetApertureNameAndSize(ApertureMechanismId apertureMechanismId)
        {
            (string name, double size) defaultApertureInfo = (Constants.DefaultApertureName, 0);
            if (Instrument.Column.ApertureMechanisms.Count == 0)
            {
                return defaultApertureInfo;
            }

            try
            {
                // If several mechanisms share the id, the first one wins.
                var apertureMechanism = Instrument.Column.ApertureMechanisms.FirstOrDefault(x => x.Id == apertureMechanismId);
                if (apertureMechanism == null)
                {
                    // This IlluminationException is not caught by the handler below, which only
                    // catches ApertureMechanismException, so an unknown id reaches the caller.
                    throw new IlluminationException($"Could not find aperture mechanism '{apertureMechanismId}'.");
                }

                if (apertureMechanism.Type == ApertureMechanismType.C2Aperture && 
                    apertureMechanism.State != ApertureMechanismState.Moving && 
                    apertureMechanism.State != ApertureMechanismState.Switching)
                {
                    return (apertureMechanism.SelectedAperture.Name, apertureMechanism.SelectedAperture.Diameter);
                }
                else
                {
                    return defaultApertureInfo;
                }
            }
            catch(ApertureMechanismException apertureMechanisException)
            {
                // Aperture read failures are logged and degraded to the default rather than
                // thrown.
                Log.Developer2.Error($"The diameter and name of the aperture could not be retrieved {apertureMechanisException}");
                return defaultApertureInfo;
            }
        }
    }
}
