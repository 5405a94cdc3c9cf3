/*
 * Registers verbs that run the autofunctions (TEM and STEM autofocus and auto-eucentric height) on
 * the instrument, plus two verbs that print the offline calibrations' values and conversions for a
 * TEM imaging context. Each autofunction verb follows the same steps: it creates an
 * AutofunctionsInterface, gets the instrument in the needed mode, and writes a starting defocus or
 * stage height. It then builds acquisition settings and hands a start action to Run, which prints
 * every state and waits for a terminal one. Afterwards the verb prints the value the run left on
 * the instrument. Its exit code is 0 only for the expected final state: Succeeded, or Aborted for
 * auto-abort.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading;
using Rendario.Applications.AutoFunctionsInterface.BusinessLogic;
using Rendario.Applications.Common.CalibrationsAccess;
using Rendario.Applications.Common.CalibrationsAccess.Offline;
using Rendario.Applications.Common.Omp.Base;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Functions.Autofunctions;

namespace Host
{
    /// <summary>
    /// Parts 008 and 015: the autofunctions (TEM/STEM autofocus and auto-eucentric height) on the instrument
    /// OneOMP creates (the simulated microscope in stubs/Microscope), and the offline calibrations.
    /// </summary>
    static class VerbsAuto
    {
        /// <summary>
        /// Reads an optional positional number. For example, with args {"2e-6"}, index 0 gives 2e-6
        /// and index 1 gives the default. The invariant culture makes '1e-6' and '0.5' parse the
        /// same on any system locale.
        /// </summary>
        static double Number(string[] args, int index, double defaultValue) =>
            args.Length > index ? double.Parse(args[index], CultureInfo.InvariantCulture) : defaultValue;

        /// <summary>
        /// Runs one autofunction through the project's AutofunctionsInterface, prints every execution state
        /// it sends, and returns the final state. abortAfterRunning aborts at the first Running state.
        /// </summary>
        static ExecutionState Run(AutofunctionsInterface autofunctions, Action start, bool abortAfterRunning = false)
        {
            // Set by the handler when a terminal state arrives, which releases the wait below.
            var done = new ManualResetEventSlim();
            // Stays Running if no terminal state arrives within the wait, so a timeout reaches
            // Result as a non-Succeeded state and gives exit code 1.
            var final = ExecutionState.Running;
            // Ensures only one abort is requested even if several Running states arrive, for
            // example Running states that carry progress updates.
            var aborted = false;
            // Subscribed before start() is called, so states raised during the start call itself
            // are printed and counted too.
            autofunctions.ExecutionStateChanged += (sender, e) =>
            {
                Console.WriteLine($"{e.AutofunctionId}: {e.ExecutionState}" +
                                  (e.Progress.HasValue ? $" progress {e.Progress.Value:0.00}" : "") +
                                  (string.IsNullOrEmpty(e.Message) ? "" : $" {e.Message}"));
                // Only the first Running state triggers the abort. That state is still printed,
                // and the abort's own state changes then come back through this same handler.
                if (abortAfterRunning && !aborted && e.ExecutionState == ExecutionState.Running)
                {
                    aborted = true;
                    autofunctions.AbortRunningAutofunction();
                }

                // Succeeded, Failed and Aborted end the run. Any other state is only printed.
                if (e.ExecutionState == ExecutionState.Succeeded || e.ExecutionState == ExecutionState.Failed || e.ExecutionState == ExecutionState.Aborted)
                {
                    final = e.ExecutionState;
                    done.Set();
                }
            };
            start();
            // Waits at most five minutes. The bool result of Wait is not checked, so on timeout
            // the method returns whatever final holds, which is Running unless a terminal state
            // came.
            done.Wait(TimeSpan.FromMinutes(5));
            return final;
        }

        /// <summary>The instrument, created by the autofunctions on first request, in the given mode.</summary>
        static IInstrument Instrument(InstrumentMode mode)
        {
            // Sets the mode on the instrument that OmpFactory returns. Every autofunction verb
            // calls this before it writes a defocus or stage height.
            var instrument = OmpFactory.Instrument;
            instrument.Mode = mode;
            return instrument;
        }

        /// <summary>The named camera (default: the first) at binning 8 over the whole readout area it offers.</summary>
        static TemAcquisitionSettings TemSettings(IInstrument instrument, string camera)
        {
            // With a camera name, picks the first available camera of that name; with null, picks
            // the first camera. If a named camera is missing, detector is null: Camera keeps the
            // requested name and ReadOutArea becomes Rectangle.Empty.
            var detector = instrument.Acquisition.AvailableCameras.FirstOrDefault(c => camera == null || c.Name == camera);
            return new TemAcquisitionSettings
            {
                Camera = camera ?? detector.Name,
                Binning = 8,
                ExposureTime = 0.1,
                ReadOutArea = detector?.GetDefaultAcqParams().Readout.MaxArea ?? Rectangle.Empty
            };
        }

        /// <summary>
        /// Without a detector name, uses the first STEM detector. The scan is fixed at 512 by 512
        /// points with a 1 microsecond dwell per point.
        /// </summary>
        static StemAcquisitionSettings StemSettings(IInstrument instrument, string detector) => new StemAcquisitionSettings
        {
            ScanningDetector = detector ?? instrument.Detectors.StemDetectors.First().Name,
            Resolution = new Point(512, 512),
            DwellTime = 1e-6
        };

        /// <summary>Moves the stage to the starting height; a move the stage refuses is reported as the run's failure.</summary>
        static bool MoveToHeight(IInstrument instrument, double z, AutofunctionId autofunction)
        {
            // Only StageException is caught. Its message is printed in the same 'id: state
            // message' form that Run uses, so a refused move reads like a failed run.
            try
            {
                // The axis mask limits the move to Z, so the other stage axes stay where they are.
                instrument.Column.Stage.Move(new Rendario.SharedObjects.StagePosition { Z = z }, StageAxisMask.Z, 1.0);
                return true;
            }
            catch (StageException e)
            {
                Console.WriteLine($"{autofunction}: Failed {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// Prints the value in metres with up to three mantissa decimals, so 1.23456e-6 prints as
        /// 1.235e-6. Succeeded maps to exit 0 and every other state to 1.
        /// </summary>
        static int Result(ExecutionState state, string what, double value)
        {
            Console.WriteLine($"{what}: {value.ToString("0.###e+0", CultureInfo.InvariantCulture)} m");
            return state == ExecutionState.Succeeded ? 0 : 1;
        }

        [Verb("auto-tem-focus", "[DEFOCUS_M] [CAMERA]   TEM autofocus by beam tilt from the given starting defocus (default 1e-6); prints the states and the defocus set")]
        static int TemFocus(string[] args)
        {
            using (var autofunctions = new AutofunctionsInterface())
            {
                var instrument = Instrument(InstrumentMode.TEM);
                // The starting defocus is written before the run starts. The printed defocus is
                // read back after Run returns, so it is the value the autofocus left.
                instrument.Column.Optics.Projection.DeFocus = Number(args, 0, 1e-6);
                var settings = TemSettings(instrument, args.Length > 1 ? args[1] : null);
                var state = Run(autofunctions, () => autofunctions.StartTemAutoFocus(settings));
                return Result(state, "defocus", instrument.Column.Optics.Projection.DeFocus);
            }
        }

        [Verb("auto-tem-eucentric", "[Z_M] [TILT_DEG] [CAMERA]   TEM auto-eucentric height by stage tilt (default 2 degrees) from the given starting height (default 2e-6); prints the states and the height set")]
        static int TemEucentric(string[] args)
        {
            using (var autofunctions = new AutofunctionsInterface())
            {
                var instrument = Instrument(InstrumentMode.TEM);
                // If the move is refused, the run is skipped and the verb reports Failed together
                // with the stage's current height.
                if (!MoveToHeight(instrument, Number(args, 0, 2e-6), AutofunctionId.TemAutoEucentricHeight))
                {
                    return Result(ExecutionState.Failed, "height (stage Z)", instrument.Column.Stage.Position.Z);
                }

                // The camera is the third argument here because the first two are the height and
                // the tilt.
                var settings = TemSettings(instrument, args.Length > 2 ? args[2] : null);
                // The tilt argument is in degrees and is converted to radians; the default of 2
                // degrees gives about 0.0349 rad.
                var tilt = Number(args, 1, 2) * Math.PI / 180;
                var state = Run(autofunctions, () => autofunctions.StartTemAutoEucentric(settings, tilt));
                return Result(state, "height (stage Z)", instrument.Column.Stage.Position.Z);
            }
        }

        [Verb("auto-stem-focus", "[DEFOCUS_M] [rough|precise] [DETECTOR]   STEM autofocus from the given starting defocus (default 1e-6); prints the states and the focus set")]
        static int StemFocus(string[] args)
        {
            using (var autofunctions = new AutofunctionsInterface())
            {
                var instrument = Instrument(InstrumentMode.STEM);
                instrument.Column.Optics.Projection.StemFocus = Number(args, 0, 1e-6);
                // Only 'precise' (case-insensitive) as the second argument selects the precise
                // method. Any other word, or no second argument, selects rough.
                var method = args.Length > 1 && args[1].Equals("precise", StringComparison.OrdinalIgnoreCase) ? FocusMethod.Precise : FocusMethod.Rough;
                var settings = StemSettings(instrument, args.Length > 2 ? args[2] : null);
                var state = Run(autofunctions, () => autofunctions.StartStemAutoFocus(settings, method));
                return Result(state, "STEM defocus", instrument.Column.Optics.Projection.StemFocus);
            }
        }

        [Verb("auto-stem-eucentric", "[Z_M] [TILT_DEG] [DETECTOR]   STEM auto-eucentric height by stage tilt (default 2 degrees) from the given starting height (default 2e-6); prints the states and the height set")]
        static int StemEucentric(string[] args)
        {
            using (var autofunctions = new AutofunctionsInterface())
            {
                var instrument = Instrument(InstrumentMode.STEM);
                // Same sequence as the TEM eucentric verb, but in STEM mode, with a scanning
                // detector instead of a camera as the third argument.
                if (!MoveToHeight(instrument, Number(args, 0, 2e-6), AutofunctionId.StemAutoEucentricHeight))
                {
                    return Result(ExecutionState.Failed, "height (stage Z)", instrument.Column.Stage.Position.Z);
                }

                var settings = StemSettings(instrument, args.Length > 2 ? args[2] : null);
                var tilt = Number(args, 1, 2) * Math.PI / 180;
                var state = Run(autofunctions, () => autofunctions.StartStemAutoEucentric(settings, tilt));
                return Result(state, "height (stage Z)", instrument.Column.Stage.Position.Z);
            }
        }

        [Verb("auto-abort", "[Z_M]   start the TEM auto-eucentric height and abort it at its first running state; prints the states (ends Aborted) and the height")]
        static int Abort(string[] args)
        {
            using (var autofunctions = new AutofunctionsInterface())
            {
                var instrument = Instrument(InstrumentMode.TEM);
                // Starts from the given height (default 2e-6 m) and then runs with a fixed 2
                // degree tilt and the default camera.
                instrument.Column.Stage.Move(new Rendario.SharedObjects.StagePosition { Z = Number(args, 0, 2e-6) }, StageAxisMask.Z, 1.0);
                var settings = TemSettings(instrument, null);
                // abortAfterRunning makes Run call AbortRunningAutofunction from its handler at
                // the first Running state, so the expected end state is Aborted.
                var state = Run(autofunctions, () => autofunctions.StartTemAutoEucentric(settings, 2 * Math.PI / 180), abortAfterRunning: true);
                // Queried after Run has returned, to show whether any autofunction is still
                // reported as running once the abort has finished.
                autofunctions.GetRunningAutofunction(out var running, out _);
                Console.WriteLine($"running afterwards: {running}");
                Console.WriteLine($"height (stage Z): {instrument.Column.Stage.Position.Z.ToString("0.###e+0", CultureInfo.InvariantCulture)} m");
                // Exit 0 here means the abort was honoured; a run that ends Succeeded or Failed
                // gives 1.
                return state == ExecutionState.Aborted ? 0 : 1;
            }
        }

        /// <summary>TEM imaging on [CAMERA] (default Default) at [MAG_INDEX] (default 4).</summary>
        static MicroscopeImagingContext TemImagingContext(string[] positional) => new MicroscopeImagingContext
        {
            CameraName = positional.Length > 0 ? positional[0] : "Default",
            MagnificationIndex = positional.Length > 1 ? int.Parse(positional[1], CultureInfo.InvariantCulture) : 4,
            InstrumentMode = InstrumentMode.TEM,
            ProjectorMode = ProjectionMode.Imaging
        };

        [Verb("offline-conversions", "[CAMERA] [MAG_INDEX] [image=WxH] [binning=N] [stage=X,Y,ALPHA] [pixel=X,Y] [angle=RAD] [pixelsize=M] [ht=V]   the offline calibrations' conversions in TEM imaging (defaults Default 4 image=1024x1024 binning=2 stage=1e-5,2e-5,0 pixel=612,412 angle=0.5 pixelsize=1e-9 ht=300000): a pixel of an image to its stage position and back, an angle from pixels to the specimen, the nearest magnification for a pixel size, the counts-to-electrons factor")]
        static int OfflineConversions(string[] args)
        {
            // Arguments containing '=' are options, and the rest are the positional camera and
            // magnification index. A duplicate option key makes ToDictionary throw.
            var positional = args.Where(a => !a.Contains("=")).ToArray();
            var options = args.Where(a => a.Contains("=")).Select(a => a.Split(new[] { '=' }, 2)).ToDictionary(p => p[0], p => p[1]);
            // Splits on both ',' and 'x', so 'image=800x600' gives {800, 600} and
            // 'stage=1e-5,2e-5,0.1' gives three numbers. A missing key falls back to the default
            // text.
            double[] Numbers(string key, string defaultValue) =>
                (options.TryGetValue(key, out var value) ? value : defaultValue).Split(',', 'x').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();

            ICalibrationService calibrations = new OfflineCalibrations();
            var context = TemImagingContext(positional);
            var basic = calibrations.BasicCalibration;
            var camera = calibrations.CameraCalibration;

            // The image as its acquisition describes it: size, binning, camera and stage position, the context's
            // calibrated transformation (unbinned pixels) and its pixel size (binned).
            var size = Numbers("image", "1024x1024");
            // Single-value options use only their first number. The cast truncates, so binning=2.7
            // gives 2.
            var binning = (int)Numbers("binning", "2")[0];
            var stage = Numbers("stage", "1e-5,2e-5,0");
            // The physical pixel size is unbinned, and the image scale below multiplies it by the
            // binning. For example, 5e-10 m at binning 2 gives image pixels of 1e-9 m.
            var physicalPixelSize = camera.GetPhysicalPixelSize(context);
            var data = new Rendario.SharedObjects.MicroscopeData();
            // The third stage number is passed in the fourth constructor position, which Stage
            // prints as alpha. The third and fifth positions are set to zero.
            data.Stage.Position = new Rendario.SharedObjects.StagePosition(stage[0], stage[1], 0, stage[2], 0);
            data.Acquisition.Camera.Name = context.CameraName;
            data.Acquisition.Camera.Binning = new Point(binning, binning);
            data.Optics.ColumnOperatingMode = Rendario.SharedObjects.ColumnOperatingMode.TEM;
            var image = new Rendario.SharedObjects.MicroscopeImage
            {
                Size = new Size((int)size[0], (int)size[1]),
                MicroscopeData = data,
                ReferenceTransformation = basic.GetReferenceMatrix(context),
                SpatialScale = new Rendario.SharedObjects.SpatialScale(
                    new Common.Quantities.Quantity(physicalPixelSize.Width * binning, Rendario.Common.Types.Unit.Meter),
                    new Common.Quantities.Quantity(physicalPixelSize.Height * binning, Rendario.Common.Types.Unit.Meter))
            };
            string Stage(Rendario.SharedObjects.StagePosition p) => FormattableString.Invariant($"X {p.X:0.####e+0} m, Y {p.Y:0.####e+0} m, alpha {p.A} rad");
            Console.WriteLine(FormattableString.Invariant($"context: {context}; physical pixel size {physicalPixelSize.Width:0.####e+0} m; image {image.Size.Width}x{image.Size.Height} at binning {binning}, pixel size {image.SpatialScale.Value.PixelSize.X.Value:0.####e+0} m, stage {Stage(data.Stage.Position)}"));

            var pixel = Numbers("pixel", "612,412");
            // The stage position found for the pixel is converted back into a pixel below. If that
            // round trip prints the original pixel, 612, 412 by default, the two conversions
            // agree.
            var stagePosition = basic.GetStagePosition(context, image, new PointF((float)pixel[0], (float)pixel[1]));
            Console.WriteLine(FormattableString.Invariant($"pixel ({pixel[0]}, {pixel[1]}) is at stage {Stage(stagePosition)}"));
            var pixelPosition = basic.GetPixelPosition(context, image, stagePosition);
            Console.WriteLine(FormattableString.Invariant($"stage {Stage(stagePosition)} is at pixel ({pixelPosition.X:0.##}, {pixelPosition.Y:0.##})"));

            var angle = Numbers("angle", "0.5")[0];
            Console.WriteLine(FormattableString.Invariant($"angle {angle} rad in pixels is {basic.ConvertAngle(context, null, CoordinateSystem.Pixel, CoordinateSystem.Specimen, angle):0.####} rad at the specimen"));

            var wanted = Numbers("pixelsize", "1e-9")[0];
            // The magnification and its calibrated pixel size come back through out parameters.
            // The magnification's text is trimmed before it is printed.
            camera.GetNearestMagnification(context, wanted, out var magnification, out var calibratedPixelSize);
            Console.WriteLine(FormattableString.Invariant($"nearest magnification for pixel size {wanted} m: {magnification.ToString().Trim()}, calibrated pixel size {calibratedPixelSize} m"));

            // High tension is given in volts and truncated to an int, so the default 300000 means
            // 300 kV.
            var highTension = (int)Numbers("ht", "300000")[0];
            Console.WriteLine($"counts to electrons ({context.CameraName}, binning {binning}, {highTension} V): {camera.GetCountsToElectrons(context.CameraName, binning, highTension)}");
            return 0;
        }

        [Verb("offline-calibrations", "[CAMERA] [MAG_INDEX]   the offline calibrations (magnifications, camera, beam radius, autofocus, STEM) of a camera (default Default) at a magnification index (default 4)")]
        static int OfflineCalibrations(string[] args)
        {
            ICalibrationService calibrations = new OfflineCalibrations();
            // All arguments go to TemImagingContext, so the camera is the first and the
            // magnification index the second.
            var context = TemImagingContext(args);
            Console.WriteLine($"context: {context}");

            Console.WriteLine("magnifications:");
            foreach (var magnification in calibrations.CameraCalibration.GetCalibratedMagnifications(context))
            {
                Console.WriteLine($"  {magnification}");
            }

            var camera = calibrations.CameraCalibration;
            Console.WriteLine($"calibrated magnification: {camera.GetCalibratedMagnification(context)}");
            Console.WriteLine($"nearest calibrated magnification to 3000: {camera.GetNearestCalibratedMagnification(context, 3000)}");
            Console.WriteLine($"camera pixel size: {camera.GetCameraPixelSize(context.CameraName)}");
            Console.WriteLine($"physical pixel size: {camera.GetPhysicalPixelSize(context)}");
            Console.WriteLine($"calibrated: {calibrations.BasicCalibration.IsCalibrated(context)}");

            var basic = calibrations.BasicCalibration;
            Console.WriteLine($"reference matrix: {basic.GetReferenceMatrix(context).Matrix}");
            Console.WriteLine($"(100, 50) px in specimen: {basic.ConvertVector(context, null, CoordinateSystem.Pixel, CoordinateSystem.Specimen, new SizeF(100, 50))}");
            Console.WriteLine($"tilt axis orientation: {basic.GetTiltAxisOrientation(context, null)}");
            // Converts a stage point to polar coordinates and back; printing both shows whether
            // the pair round-trips.
            var polar = basic.ConvertCartesianToPolar(new Rendario.SharedObjects.StagePosition(1e-4, 2e-3, 0, 0, 0));
            Console.WriteLine($"stage (1e-4, 2e-3) in polar: {polar}; back: {basic.ConvertPolarToCartesian(polar)}");

            var autofocus = calibrations.AutofocusCalibration;
            autofocus.GetBeamTiltVectors(context, out var tilt1, out var tilt2);
            Console.WriteLine($"autofocus beam tilt vectors: {tilt1} {tilt2}; defocus of shift (3, 4): {autofocus.ImageShiftToDefocus(context, new SizeF(3, 4), out _)}");
            Console.WriteLine($"STEM calibrated: {calibrations.STEMCalibration.IsCalibrated(context)}, certified: {calibrations.STEMCalibration.IsCertified(context)}, beam shift (1, 2) as image shift: {calibrations.STEMCalibration.ConvertBeamShiftToImageShift(context, new SizeF(1, 2))}");

            try
            {
                // The beam radius reads the illumination of the instrument (the simulated microscope), which the
                // host application creates through OneOMP.
                if (TemApp.OneOmp.OneOmpFactory.Instrument == null)
                {
                    // The instrument is created only when none exists yet, so an instrument
                    // already created in this process is reused.
                    TemApp.OneOmp.OneOmpFactory.CreateOneOMP(new OmpConfigurationBase());
                }

                // Takes the context from the instrument's current state rather than the fixed TEM
                // context built above.
                var current = MicroscopeImagingContext.GetCurrentContext(false);
                Console.WriteLine($"instrument context: {current}, physical pixel size {calibrations.CameraCalibration.GetPhysicalPixelSize(current)}");
                var optics = calibrations.BeamRadiusCalibration.GetCurrentContext();
                Console.WriteLine($"illumination: intensity {optics.Intensity}, spot {optics.SpotIndex}, probe {optics.ProbeMode}, beam diameter {optics.BeamDiameter}");
                Console.WriteLine($"beam radius: {calibrations.BeamRadiusCalibration.GetBeamRadius()}");
            }
            catch (CalibrationsAccessException e)
            {
                // A calibration-service failure is printed with its inner cause and the verb still
                // returns 0. Other exception types are not caught here.
                Console.WriteLine($"beam radius: {e.Message}: {e.InnerException?.Message}");
            }

            return 0;
        }
    }
}
