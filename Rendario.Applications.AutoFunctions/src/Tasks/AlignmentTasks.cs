using System;
using System.Drawing;
using Rendario.Applications.AutoTools.BusinessLogic;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Tasks;
using Rendario.Applications.Functions.Autofunctions;
using Rendario.SharedObjects;

namespace Rendario.Applications.AutoFunctions.Datamodel
{
    public enum FocusAdjustmentMethod
    {
        Rough,
        Precise
    }
}

namespace Rendario.Applications.AutoFunctions.BusinessLogic.Tasks
{
    using Rendario.Applications.AutoFunctions.Datamodel;

    /// <summary>
    /// The alignment loop both alignment kinds share: a tilt (of the beam or of the stage) makes
    /// the image shift in proportion to the error (defocus or height). The task measures that
    /// shift between an image at each of two tilts, learns how the shift follows the corrected
    /// quantity from one known step (and again from each larger correction), then corrects until
    /// the measured shift stands for less than the convergence limit.
    /// </summary>
    public abstract class TiltShiftAlignmentTask : AutoFunctionTask
    {
        protected TiltShiftAlignmentTask(string settingsPath, IImagingTask imagingTask)
        {
            Settings = new TaskSettingsRetriever(settingsPath);
            ImagingTask = imagingTask;
        }

        public double MinimumCrossCorrelationQuality { get; set; } = 0.01;

        protected TaskSettingsRetriever Settings { get; }

        protected IImagingTask ImagingTask { get; }

        /// <summary>
        /// Name of the corrected quantity (in metres), for the messages.
        /// </summary>
        protected abstract string QuantityName { get; }

        protected abstract double Quantity { get; set; }

        /// <summary>
        /// The known step the shift per unit is learned from.
        /// </summary>
        protected abstract double ProbeStep { get; }

        protected abstract double ConvergenceLimit { get; }

        /// <summary>
        /// The largest part of a measured shift across the learned direction, in metres at the specimen.
        /// </summary>
        protected virtual double MaximumShiftDirectionDeviation => double.PositiveInfinity;

        /// <summary>
        /// The largest part of a measured shift along the image's x axis, in metres at the specimen.
        /// </summary>
        protected virtual double MaximumXShift => double.PositiveInfinity;

        /// <summary>
        /// The image shift, in metres at the specimen, per metre of the quantity.
        /// </summary>
        protected virtual double ShiftPerQuantity => 1;

        protected abstract void SetTilt(bool tilted);

        /// <summary>
        /// Puts back what the measurement changed (tilt, blanker), also after a failure.
        /// </summary>
        protected abstract void Restore();

        protected override void Execute()
        {
            try
            {
                var start = Quantity;
                ReportMessage($"Start: {QuantityName} {start:0.###e+0} m");

                var shift = MeasureTiltShift();
                ThrowIfAbortRequested();

                Quantity = start + ProbeStep;
                var probeShift = MeasureTiltShift();
                var shiftPerUnit = new SizeF(
                    (float)((probeShift.Width - shift.Width) / ProbeStep),
                    (float)((probeShift.Height - shift.Height) / ProbeStep));
                double sensitivity = Dot(shiftPerUnit, shiftPerUnit);
                if (sensitivity <= 0 || double.IsNaN(sensitivity))
                {
                    throw new InvalidOperationException($"The image shift does not change with the {QuantityName}.");
                }

                shift = probeShift;
                for (int iteration = 1; iteration <= MaximumIterations; iteration++)
                {
                    ThrowIfAbortRequested();

                    // The tilt moves the image along one direction only: a part across it, or along x
                    // where the task expects none, that exceeds its limit (in metres at the specimen,
                    // from the learned shift per unit) is no tilt shift but a false match.
                    double metresPerPixel = ShiftPerQuantity / Math.Sqrt(sensitivity);
                    double deviation = Math.Abs(shift.Width * shiftPerUnit.Height - shift.Height * shiftPerUnit.Width) / Math.Sqrt(sensitivity) * metresPerPixel;
                    if (deviation > MaximumShiftDirectionDeviation)
                    {
                        throw new InvalidOperationException($"The image shift ({shift.Width:0.00}, {shift.Height:0.00}) px deviates from the tilt's direction by {deviation:0.###e+0} m (more than {MaximumShiftDirectionDeviation:0.###e+0} m): the images do not match.");
                    }

                    if (Math.Abs(shift.Width) * metresPerPixel > MaximumXShift)
                    {
                        throw new InvalidOperationException($"The image shift ({shift.Width:0.00}, {shift.Height:0.00}) px moves along x by {Math.Abs(shift.Width) * metresPerPixel:0.###e+0} m (more than {MaximumXShift:0.###e+0} m): the images do not match.");
                    }

                    double correction = -Dot(shift, shiftPerUnit) / sensitivity;
                    Quantity = Quantity + correction;
                    ReportProgress((double)iteration / MaximumIterations);
                    ReportMessage($"Iteration {iteration}: shift ({shift.Width:0.00}, {shift.Height:0.00}) px, {QuantityName} corrected by {correction:0.###e+0} m to {Quantity:0.###e+0} m");

                    // Converged when the whole measured shift, not only its part along the learned
                    // direction, stands for less than the limit.
                    if (Math.Sqrt(Dot(shift, shift) / sensitivity) < ConvergenceLimit)
                    {
                        Finish();
                        ReportProgress(1.0);
                        return;
                    }

                    var previousShift = shift;
                    shift = MeasureTiltShift();

                    // A correction at least as large as the known step measures the shift per
                    // unit anew, and more closely.
                    if (Math.Abs(correction) >= ProbeStep)
                    {
                        var updated = new SizeF(
                            (float)((shift.Width - previousShift.Width) / correction),
                            (float)((shift.Height - previousShift.Height) / correction));
                        if (Dot(updated, updated) > 0)
                        {
                            shiftPerUnit = updated;
                            sensitivity = Dot(updated, updated);
                        }
                    }
                }

                throw new InvalidOperationException($"The {QuantityName} did not converge within {MaximumIterations} iterations.");
            }
            finally
            {
                Restore();
            }
        }

        /// <summary>
        /// Called once the loop has converged.
        /// </summary>
        protected virtual void Finish()
        {
        }

        private SizeF MeasureTiltShift()
        {
            SetTilt(false);
            var first = ImagingTask.AcquireImage();
            ThrowIfAbortRequested();
            SetTilt(true);
            var second = ImagingTask.AcquireImage();
            SetTilt(false);

            var measurement = ImageShift.Measure(first, second, MeasureShiftSettings);
            if (measurement.Quality < MinimumCrossCorrelationQuality)
            {
                throw new InvalidOperationException($"The images correlate too weakly ({measurement.Quality:0.000} < {MinimumCrossCorrelationQuality}).");
            }

            return measurement.Shift;
        }

        private static double Dot(SizeF a, SizeF b) => (double)a.Width * b.Width + (double)a.Height * b.Height;
    }

    /// <summary>
    /// Focus by beam tilt: with the beam tilted one way and then the other, a defocused image
    /// shifts by twice the tilt times the defocus. The defocus is corrected until the shift is
    /// gone, then the desired defocus is applied.
    /// </summary>
    public abstract class BeamTiltFocusTask : TiltShiftAlignmentTask
    {
        private SizeF? tiltBefore;

        protected BeamTiltFocusTask(string settingsPath, IImagingTask imagingTask) : base(settingsPath, imagingTask)
        {
            BeamTilt = Settings.RetrieveSetting("BeamTilt", 0.01);
        }

        /// <summary>
        /// The beam tilt either side of the starting tilt, in radians.
        /// </summary>
        public double BeamTilt { get; set; }

        public double DesiredDefocus { get; set; }

        public bool AutoStigmate { get; set; }

        protected override string QuantityName => "defocus";

        protected override void SetTilt(bool tilted)
        {
            var illumination = OmpFactory.Instrument.Column.Optics.Illumination;
            if (tiltBefore == null)
            {
                tiltBefore = illumination.BeamAlignmentTilt;
            }

            var tilt = (float)(tilted ? BeamTilt : -BeamTilt);
            illumination.BeamAlignmentTilt = new SizeF(tiltBefore.Value.Width + tilt, tiltBefore.Value.Height);
        }

        protected override void Restore()
        {
            if (tiltBefore != null)
            {
                OmpFactory.Instrument.Column.Optics.Illumination.BeamAlignmentTilt = tiltBefore.Value;
                tiltBefore = null;
            }
        }

        protected override void Finish()
        {
            Quantity = Quantity + DesiredDefocus;
        }
    }

    /// <summary>
    /// TEM focus by beam tilt with camera images.
    /// </summary>
    public class AutoFocusBeamTiltTask : BeamTiltFocusTask
    {
        private readonly Common.CalibrationsAccess.ICalibrationService calibrationService;

        /// <summary>
        /// The calibration service, when given, gives the beam tilt step of the current imaging
        /// context. The delegates, when given, receive the task's progress, messages and errors.
        /// </summary>
        public AutoFocusBeamTiltTask(string settingsPath, Common.CalibrationsAccess.ICalibrationService calibrationService, AcquireImageLiveAcquisitionTask acquisitionTask, ProgressUpdateDelegate onProgress, ShowMessageDelegate onMessage, ShowMessageDelegate onError)
            : base(settingsPath, acquisitionTask)
        {
            this.calibrationService = calibrationService;
            AcquisitionTask = acquisitionTask;
            if (onProgress != null)
            {
                ProgressChanged += onProgress;
            }

            if (onMessage != null)
            {
                Message += onMessage;
            }

            if (onError != null)
            {
                Error += onError;
            }
        }

        public AcquireImageLiveAcquisitionTask AcquisitionTask { get; }

        public double MaximumFocusChange { get; set; } = 2.5e-7;

        public double MaximumAstigmatismChange { get; set; } = 1e-7;

        public double IterateToDefocus { get; set; }

        public bool ApplyEucentricCorrection { get; set; }

        public FocusAdjustmentMethod FocusMethod { get; set; }

        public bool UseThreeImageMethod { get; set; }

        protected override double Quantity
        {
            get => OmpFactory.Instrument.Column.Optics.Projection.DeFocus;
            set => OmpFactory.Instrument.Column.Optics.Projection.DeFocus = value;
        }

        protected override double ProbeStep => MaximumFocusChange;

        protected override double ConvergenceLimit => MaximumFocusChange;

        protected override void Execute()
        {
            if (calibrationService != null)
            {
                var step = calibrationService.AutofocusCalibration.GetDefaultBeamTiltStep(Common.CalibrationsAccess.MicroscopeImagingContext.GetCurrentContext(false));
                if (step > 0)
                {
                    BeamTilt = step;
                }
            }

            base.Execute();
        }
    }

    /// <summary>
    /// STEM focus by beam tilt with scanned images. The focus level sets how close the focus is
    /// taken.
    /// </summary>
    public class StemAutoFocusTask : BeamTiltFocusTask
    {
        public StemAutoFocusTask(string settingsPath, IImagingTask imagingTask) : base(settingsPath, imagingTask)
        {
        }

        public AccuracyLevel FocusLevel { get; set; } = AccuracyLevel.Rough;

        public bool ResetBeamBlankerAfterwards { get; set; }

        protected override double Quantity
        {
            get => OmpFactory.Instrument.Column.Optics.Projection.StemFocus;
            set => OmpFactory.Instrument.Column.Optics.Projection.StemFocus = value;
        }

        protected override double ProbeStep => 2.5e-7;

        /// <summary>
        /// Rough: 250 nm, Default and Normal: 100 nm, Precise: 50 nm.
        /// </summary>
        protected override double ConvergenceLimit
        {
            get
            {
                switch (FocusLevel)
                {
                    case AccuracyLevel.Rough:
                        return 2.5e-7;
                    case AccuracyLevel.Precise:
                        return 5e-8;
                    default:
                        return 1e-7;
                }
            }
        }

        protected override void Restore()
        {
            base.Restore();
            if (ResetBeamBlankerAfterwards)
            {
                OmpFactory.Instrument.Column.Optics.BlankBeam();
            }
        }
    }

    /// <summary>
    /// Eucentric height by stage tilt: an object off the tilt axis moves in the image when the
    /// stage tilts, in proportion to its height error. The height (Z) is corrected until the
    /// measured shift stands for less than MinimumZConvergence. The stage tilt is put back afterwards.
    /// </summary>
    public class AutoEucentricHeightStageTiltTask : TiltShiftAlignmentTask
    {
        private double? alphaBefore;

        /// <summary>
        /// The present tilt is FinalStageTiltAngle divided by this.
        /// </summary>
        private int tiltDivisor = 1;

        public AutoEucentricHeightStageTiltTask(string settingsPath, IImagingTask imagingTask) : base(settingsPath, imagingTask)
        {
        }

        public double MaximumAbsoluteXShift { get; set; } = 5e-7;

        public double MaximumAbsoluteShiftDirectionDeviation { get; set; } = 5e-7;

        /// <summary>
        /// The largest difference between a Z the stage was sent to and the Z it reports.
        /// </summary>
        public double MaximumZMoveDeviationFromExpectation { get; set; } = 5e-7;

        public double MinimumZConvergence { get; set; } = 2.5e-7;

        /// <summary>
        /// The stage tilt of the second image, relative to the first, in radians, that the task ends at. It
        /// begins at an eighth of it and doubles the tilt after each convergence.
        /// </summary>
        public double FinalStageTiltAngle { get; set; } = 0.2617993877991494;

        protected override string QuantityName => "height";

        protected override double Quantity
        {
            get => OmpFactory.Instrument.Column.Stage.Position.Z;
            set
            {
                var stage = OmpFactory.Instrument.Column.Stage;
                stage.Move(new StagePosition { Z = value }, StageAxisMask.Z, 1.0);
                var reached = stage.Position.Z;
                if (Math.Abs(reached - value) > MaximumZMoveDeviationFromExpectation)
                {
                    throw new InvalidOperationException($"The stage went to Z {reached:0.###e+0} m instead of {value:0.###e+0} m.");
                }
            }
        }

        /// <summary>
        /// Four times the convergence limit.
        /// </summary>
        protected override double ProbeStep => 4 * ConvergenceLimit;

        /// <summary>
        /// MinimumZConvergence at the final tilt; at a smaller tilt, the height the same image shift stands for.
        /// </summary>
        protected override double ConvergenceLimit => MinimumZConvergence * tiltDivisor;

        protected override double MaximumShiftDirectionDeviation => MaximumAbsoluteShiftDirectionDeviation;

        /// <summary>
        /// The stage tilts about its x axis, which the images show along x (the calibrated tilt axis
        /// orientation): an object off the eucentric height moves across it, never along it.
        /// </summary>
        protected override double MaximumXShift => MaximumAbsoluteXShift;

        /// <summary>
        /// An object at height z moves by z sin(tilt) at the specimen.
        /// </summary>
        protected override double ShiftPerQuantity => Math.Abs(Math.Sin(FinalStageTiltAngle / tiltDivisor));

        protected override void SetTilt(bool tilted)
        {
            var stage = OmpFactory.Instrument.Column.Stage;
            if (alphaBefore == null)
            {
                alphaBefore = stage.Position.A;
            }

            stage.Move(new StagePosition { A = alphaBefore.Value + (tilted ? FinalStageTiltAngle / tiltDivisor : 0.0) }, StageAxisMask.A, 1.0);
        }

        /// <summary>
        /// A large height error moves the image out of the field of view at the final tilt: the task converges at
        /// an eighth of it first, where the shift stays measurable, and at each doubled tilt again up to the final.
        /// </summary>
        protected override void Execute()
        {
            for (tiltDivisor = 8; tiltDivisor >= 1; tiltDivisor /= 2)
            {
                ReportMessage($"Stage tilt {FinalStageTiltAngle / tiltDivisor * 180 / Math.PI:0.##} degrees");
                base.Execute();
            }

            tiltDivisor = 1;
        }

        protected override void Restore()
        {
            if (alphaBefore != null)
            {
                OmpFactory.Instrument.Column.Stage.Move(new StagePosition { A = alphaBefore.Value }, StageAxisMask.A, 1.0);
                alphaBefore = null;
            }
        }
    }

    /// <summary>
    /// Eucentric height by stage tilt with scanned images; it can blank the beam when it ends.
    /// </summary>
    public class StemAutoEucentricHeightStageTiltTask : AutoEucentricHeightStageTiltTask
    {
        public StemAutoEucentricHeightStageTiltTask(string settingsPath, IImagingTask imagingTask) : base(settingsPath, imagingTask)
        {
        }

        public bool ResetBeamBlankerAfterwards { get; set; }

        protected override void Restore()
        {
            base.Restore();
            if (ResetBeamBlankerAfterwards)
            {
                OmpFactory.Instrument.Column.Optics.BlankBeam();
            }
        }
    }
}
