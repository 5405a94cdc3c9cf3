// Jobs of part 026 (TemApp.OneOmp, the microscope driver layer), run on the simulated microscope of stubs/Microscope.
// Each verb creates the instrument as the host application does (OneOmpFactory.CreateOneOMP), runs its job through
// the OMP interface, prints what the driver returns and destroys the instrument again.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using CameraOffloadService.Interfaces;
using CameraOffloadService.Interfaces.AcquisitionRun;
using CameraOffloadService.Interfaces.CameraOffloadJob;
using CameraOffloadService.Interfaces.Proxies;
using CameraOffloadService.Proxies;
using CameraOffloadService.Proxies.Helpers;
using Core.Shared.Utilities.Generics;
using Omp.Shared.DMP;
using Rendario.Applications.Common.Omp.Base;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Types;
using Rendario.SharedObjects;
using TemApp.OneOmp;
using TemApp.OneOmp.Misc;

namespace Host
{
    /// <summary>
    /// Each verb parses its own arguments and hands its work to WithInstrument as a lambda whose
    /// return value becomes the exit code: 0 for success, 1 for a refusal or a missing device, and
    /// 2 for a malformed argument or step.
    /// </summary>
    public static class VerbsMicroscope
    {
        /// <summary>
        /// Every number is parsed and printed with the invariant culture, so the decimal point is
        /// '.' whatever the machine's locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Accepts exponent forms such as 1e-6 but no thousands separators; a malformed value
        /// throws FormatException, which Refusal does not count as a refusal.
        /// </summary>
        private static double D(string s) => double.Parse(s, NumberStyles.Float, Inv);
        /// <summary>
        /// G6 keeps six significant digits, e.g. 1234567 prints as 1.23457E+06 and 0.5 as 0.5.
        /// </summary>
        private static string F(double v) => v.ToString("G6", Inv);

        /// <summary>Creates the instrument, runs the job, destroys it again; driver errors are printed.</summary>
        internal static int WithInstrument(Func<IInstrument, int> job, OmpConfigurationBase configuration = null)
        {
            // Any creation failure other than NotSupportedException propagates from here without a
            // destroy call, because the finally below only covers the job.
            IInstrument instrument;
            try
            {
                // A null configuration becomes a default OmpConfigurationBase; TemOffload passes
                // its own to set the BioQuantum storage path.
                instrument = OneOmpFactory.CreateOneOMP(configuration ?? new OmpConfigurationBase());
            }
            catch (NotSupportedException e)
            {
                // The inner exception's message is appended in parentheses when there is one.
                Console.WriteLine($"not supported: {e.Message}{(e.InnerException != null ? " (" + e.InnerException.Message + ")" : "")}");
                return 1;
            }
            try
            {
                // The job's return value is the verb's exit code.
                return job(instrument);
            }
            catch (Exception e) when (Refusal(e) is Exception refusal)
            {
                Console.WriteLine($"{refusal.GetType().Name}: {refusal.Message}");
                // Setting TEM_TRACE to exactly "1" also prints the full exception, with its stack
                // trace, as caught and before unwrapping.
                if (Environment.GetEnvironmentVariable("TEM_TRACE") == "1") Console.WriteLine(e);
                return 1;
            }
            finally
            {
                // Runs after a normal return, after a printed refusal and while any other
                // exception propagates, so every instrument created above is destroyed.
                OneOmpFactory.DestroyOneOMP();
            }
        }

        /// <summary>A refusal of the driver or the instrument (also when the server's dispatcher thread passes it on); null for other errors.</summary>
        private static Exception Refusal(Exception e)
        {
            // Unwraps a single level only, so a TargetInvocationException nested inside another
            // wrapper is not unwrapped further.
            if (e is System.Reflection.TargetInvocationException && e.InnerException != null) e = e.InnerException;
            // A null result makes the when filter false, so other types (e.g. FormatException,
            // InvalidCastException, IndexOutOfRangeException) leave WithInstrument uncaught after
            // the finally has destroyed the instrument.
            return e is OmpException || e is ArgumentException || e is InvalidOperationException || e is NotSupportedException ? e : null;
        }

        [Verb("tem-create", "[SERVER_VERSION]  create the instrument (stand-in server version, default 7.2.0.0; below 6.15 is refused), print it, destroy it")]
        static int TemCreate(string[] args)
        {
            if (args.Length > 0)
            {
                // Set before WithInstrument creates the instrument, so the creation sees the given
                // version.
                MicroscopeStub.SimulatedMicroscope.Current.ServerVersion = args[0];
            }
            return WithInstrument(instrument =>
            {
                Console.WriteLine($"server version: {instrument.Configuration.TemServerVersion}");
                Console.WriteLine($"mode: {instrument.Mode}");
                Console.WriteLine($"cameras: {string.Join(", ", instrument.Detectors.Cameras.Select(c => c.Name))}");
                Console.WriteLine($"stem detectors: {string.Join(", ", instrument.Detectors.StemDetectors.Select(c => c.Name))}");
                // Printed before returning; the destroy itself happens afterwards in
                // WithInstrument's finally.
                Console.WriteLine("destroyed: yes");
                return 0;
            });
        }

        [Verb("tem-optics", "[mode=TEM|STEM] [mag=X] [focus=X] [defocus=X] [intensity=X] [spot=N] [beamshift=X,Y] [beamtilt=X,Y] [ht=VOLT]  set the given column and optics values, then print them")]
        static int TemOptics(string[] args)
        {
            return WithInstrument(instrument =>
            {
                var column = instrument.Column;
                var optics = column.Optics;
                foreach (var arg in args)
                {
                    // Splits at the first '=' only, so a value may itself contain '='.
                    var kv = arg.Split(new[] { '=' }, 2);
                    if (kv.Length != 2)
                    {
                        Console.WriteLine($"not key=value: {arg}");
                        // Returns at the first bad argument; values set by earlier arguments stay
                        // set on the instrument.
                        return 2;
                    }
                    var v = kv[1];
                    // Keys are case-insensitive and applied in the order given, so "mode=STEM
                    // mag=5000" sets the magnification after the mode change.
                    switch (kv[0].ToLowerInvariant())
                    {
                        // Enum.Parse ignores case; an unknown mode name throws ArgumentException,
                        // which WithInstrument reports as a refusal.
                        case "mode": instrument.Mode = (InstrumentMode)Enum.Parse(typeof(InstrumentMode), v, true); break;
                        case "mag": optics.Projection.Magnification = D(v); break;
                        case "focus": optics.Projection.Focus = D(v); break;
                        case "defocus": optics.Projection.DeFocus = D(v); break;
                        case "intensity": optics.Illumination.Intensity = D(v); break;
                        // uint.Parse rejects a negative index such as -1 with OverflowException.
                        case "spot": optics.Illumination.SpotSizeIndex = uint.Parse(v, Inv); break;
                        case "beamshift": optics.Illumination.BeamShift = Size(v); break;
                        case "beamtilt": optics.Illumination.BeamAlignmentTilt = Size(v); break;
                        case "ht": column.Source.HighVoltage = D(v); break;
                        default: Console.WriteLine($"unknown key: {kv[0]}"); return 2;
                    }
                }
                // Everything below is read back from the driver, so the printout shows what the
                // instrument holds, not what was typed.
                var mode = column.Mode;
                Console.WriteLine($"instrument mode: {instrument.Mode}");
                Console.WriteLine($"column mode: {mode.InstrumentMode} {mode.ProjectorMode} {mode.ProbeMode} {mode.ObjectiveLensMode}");
                Console.WriteLine($"magnification: {F(optics.Projection.Magnification)} (index {optics.Projection.MagnificationIndex})");
                Console.WriteLine($"focus: {F(optics.Projection.Focus)}  defocus: {F(optics.Projection.DeFocus)}");
                Console.WriteLine($"intensity: {F(optics.Illumination.Intensity)}  spot size: {optics.Illumination.SpotSizeIndex}");
                Console.WriteLine($"beam shift: {F(optics.Illumination.BeamShift.Width)},{F(optics.Illumination.BeamShift.Height)}  beam tilt: {F(optics.Illumination.BeamAlignmentTilt.Width)},{F(optics.Illumination.BeamAlignmentTilt.Height)}");
                Console.WriteLine($"high tension: {F(column.Source.HighVoltage)} V ({column.Source.HVState})");
                return 0;
            });
        }

        /// <summary>
        /// Parses "X,Y" into Width X and Height Y, e.g. "0.5,-1e-6" gives (0.5, -1E-06); fewer than
        /// two parts throws IndexOutOfRangeException, and extra parts are ignored.
        /// </summary>
        private static System.Drawing.SizeF Size(string v)
        {
            var p = v.Split(',');
            return new System.Drawing.SizeF((float)D(p[0]), (float)D(p[1]));
        }

        [Verb("tem-stage", "[X Y Z A B [MASK]] [--relative] [holder=NAME] [jog=AXIS:SPEED:SECONDS] [wobbler=AMPLITUDE:SECONDS] | --piezo [X Y Z [MASK]] [reset=X,Y,Z] [jog=VX,VY,VZ:SECONDS]  select a holder, move, jog (speed -1..1 of the axis maximum) or wobble alpha (radians) on the stage; or move, reset or jog (m/s) the piezo stage; print limits and position")]
        static int TemStage(string[] args)
        {
            // Flags may appear anywhere among the arguments.
            var relative = args.Contains("--relative");
            var piezo = args.Contains("--piezo");
            // Options are key=value pairs; a key given twice makes ToDictionary throw
            // ArgumentException here, outside WithInstrument, so it leaves the verb unreported.
            var options = args.Where(a => a.Contains('=')).Select(a => a.Split(new[] { '=' }, 2)).ToDictionary(kv => kv[0].ToLowerInvariant(), kv => kv[1]);
            // Positional values are whatever is neither a double-dash flag nor key=value, in
            // order; a negative number such as -0.5 stays positional.
            var rest = args.Where(a => !a.StartsWith("--") && !a.Contains('=')).ToArray();
            return WithInstrument(instrument =>
            {
                var stage = instrument.Column.Stage;
                if (piezo)
                {
                    var piezoStage = stage.PiezoStage;
                    // The range is printed before anything moves.
                    piezoStage.GetPositionRange(out var min, out var max);
                    Console.WriteLine($"piezo range: {Pos(min)} .. {Pos(max)}");
                    // The piezo stage is enabled only when something will happen, meaning three
                    // coordinates or any option (even one this branch ignores, such as holder=),
                    // and only if it is not already enabled.
                    if (rest.Length >= 3 || options.Count > 0)
                    {
                        if (!piezoStage.IsEnabled) piezoStage.Enable();
                    }
                    if (rest.Length >= 3)
                    {
                        // A fourth positional value names the axes, parsed case-insensitively;
                        // without it X, Y and Z all move.
                        var mask = rest.Length > 3 ? (StageAxisMask)Enum.Parse(typeof(StageAxisMask), rest[3], true) : StageAxisMask.XYZ;
                        var target = new StagePosition(D(rest[0]), D(rest[1]), D(rest[2]));
                        // The current jog velocity is used as the speed for both relative and
                        // absolute moves.
                        if (relative) piezoStage.StartGotoRel(mask, target, piezoStage.JogVelocity);
                        else piezoStage.StartGotoAbs(mask, target, piezoStage.JogVelocity);
                        // Waits on the same mask, with 10 as the second argument, before any reset
                        // or jog starts.
                        piezoStage.WaitMoveCompleted(mask, 10);
                    }
                    if (options.TryGetValue("reset", out var reset))
                    {
                        // reset needs three comma-separated numbers; fewer throws
                        // IndexOutOfRangeException.
                        var p = reset.Split(',').Select(D).ToArray();
                        piezoStage.ResetPosition(StageAxisMask.XYZ, new StagePosition(p[0], p[1], p[2]), piezoStage.JogVelocity);
                        Console.WriteLine($"piezo reset to: {Pos(piezoStage.Position)}");
                    }
                    if (options.TryGetValue("jog", out var jog))
                    {
                        var parts = jog.Split(':');
                        // jog=VX,VY,VZ:SECONDS, e.g. jog=1e-6,0,0:2 jogs X at 1e-6 m/s for 2 s;
                        // the last two StageVelocity components are zero.
                        var v = parts[0].Split(',').Select(D).ToArray();
                        piezoStage.StartJog(StageAxisMask.XYZ, new StageVelocity(v[0], v[1], v[2], 0, 0));
                        // The velocity printed is read back from the stage after the jog has
                        // started.
                        var velocity = piezoStage.JogVelocity;
                        Console.WriteLine($"piezo jogging at: x={F(velocity.X)} y={F(velocity.Y)} z={F(velocity.Z)} m/s");
                        // Blocks for the whole duration, and Stop follows only after the sleep.
                        System.Threading.Thread.Sleep(TimeSpan.FromSeconds(D(parts[1])));
                        piezoStage.Stop(StageAxisMask.XYZ);
                    }
                    Console.WriteLine($"piezo position: {Pos(piezoStage.Position)}");
                    // The piezo branch returns here, so holder selection, limits and the
                    // main-stage move are skipped.
                    return 0;
                }
                if (options.TryGetValue("holder", out var holderName))
                {
                    // Only the name is filled in; the other three SpecimenHolder arguments are
                    // their type defaults.
                    stage.SelectSpecimenHolder(new SpecimenHolder(holderName, default, default, default));
                }
                // Listed after any selection above.
                Console.WriteLine($"holders: {string.Join(", ", stage.SelectableSpecimenHolders.Select(h => $"{h.Name} ({h.Type}, {h.AxisType})"))}");
                // Collects every axis whose limits could be read; this becomes the default move
                // mask, so axes without limits are left out of the move.
                var axes = StageAxisMask.None;
                foreach (var axis in new[] { StageAxisMask.X, StageAxisMask.Y, StageAxisMask.Z, StageAxisMask.A, StageAxisMask.B })
                {
                    try
                    {
                        var limits = stage.GetAxesLimits(axis);
                        Console.WriteLine($"limits {Axis(axis)}: {F(limits.Minimum)} .. {F(limits.Maximum)}");
                        axes |= axis;
                    }
                    catch (StageException e)
                    {
                        // A StageException only drops this axis from the mask and prints its
                        // message; any other exception type ends the job.
                        Console.WriteLine($"limits {Axis(axis)}: {e.Message}");
                    }
                }
                // A move needs all five values X Y Z A B; with three or four positional values
                // nothing moves.
                if (rest.Length >= 5)
                {
                    // A sixth value names the mask explicitly, parsed case-insensitively, and
                    // replaces the collected axes.
                    var mask = rest.Length > 5 ? (StageAxisMask)Enum.Parse(typeof(StageAxisMask), rest[5], true) : axes;
                    // The --relative flag selects a relative move.
                    stage.Move(new StagePosition(D(rest[0]), D(rest[1]), D(rest[2]), D(rest[3]), D(rest[4])), relative, mask);
                }
                if (options.TryGetValue("jog", out var stageJog))
                {
                    var parts = stageJog.Split(':');
                    // jog=AXIS:SPEED:SECONDS, e.g. jog=x:0.5:2 starts X jogging at speed 0.5,
                    // sleeps two seconds, then stops X.
                    var axis = (StageAxisMask)Enum.Parse(typeof(StageAxisMask), parts[0], true);
                    stage.StartJogging(axis, D(parts[1]));
                    System.Threading.Thread.Sleep(TimeSpan.FromSeconds(D(parts[2])));
                    stage.StopJogging(axis);
                    // parts[2] is echoed exactly as typed, not reformatted.
                    Console.WriteLine($"jogged {Axis(axis)} for {parts[2]} s");
                }
                if (options.TryGetValue("wobbler", out var wobbler))
                {
                    var parts = wobbler.Split(':');
                    stage.StartAlphaWobbler(D(parts[0]));
                    var alphas = new List<double>();
                    // wobbler=AMPLITUDE:SECONDS; alpha is sampled about every 20 ms until the
                    // deadline.
                    var until = DateTime.UtcNow.AddSeconds(D(parts[1]));
                    while (DateTime.UtcNow < until)
                    {
                        alphas.Add(stage.Position.A);
                        System.Threading.Thread.Sleep(20);
                    }
                    stage.StopAlphaWobbler();
                    // A zero or negative duration takes no reading, so Min on the empty list
                    // throws InvalidOperationException, which is reported as a refusal after the
                    // wobbler has been stopped.
                    Console.WriteLine($"wobbler: alpha {F(alphas.Min())} .. {F(alphas.Max())} over {alphas.Count} readings");
                }
                // With no holder selected, ?. prints an empty name.
                Console.WriteLine($"holder: {stage.SelectedSpecimenHolder?.Name}  state: {stage.State}");
                Console.WriteLine($"position: {Pos(stage.Position)}");
                return 0;
            });
        }

        /// <summary>
        /// The first letter of the enum name, e.g. X for StageAxisMask.X.
        /// </summary>
        private static string Axis(StageAxisMask axis) => axis.ToString().Substring(0, 1);

        /// <summary>
        /// Prints all five coordinates, so a piezo position also shows its A and B.
        /// </summary>
        private static string Pos(StagePosition p) => $"x={F(p.X)} y={F(p.Y)} z={F(p.Z)} a={F(p.A)} b={F(p.B)}";

        [Verb("tem-camera", "[NAME] [WIDTH HEIGHT] [EXPOSURE_S] [BINNING] [--counting] [fractions=N [store=FOLDER]] [--live | --preview]  acquire an image with a camera detector (default: the first), print its size and statistics; --counting: electron counting; fractions: dose-fractionated into N fractions stored in FOLDER (default: a temporary folder); --live: the first frame of a continuous acquisition; --preview: a dose-fraction preview")]
        static int TemCamera(string[] args)
        {
            // Flags are matched exactly and case-sensitively, so --Live is not --live.
            var flags = args.Where(a => a.StartsWith("--")).ToList();
            var options = args.Where(a => a.Contains('=')).Select(a => a.Split(new[] { '=' }, 2)).ToDictionary(kv => kv[0].ToLowerInvariant(), kv => kv[1]);
            // From here on args holds only the positional values NAME WIDTH HEIGHT EXPOSURE_S
            // BINNING.
            args = args.Where(a => !a.StartsWith("--") && !a.Contains('=')).ToArray();
            return WithInstrument(instrument =>
            {
                var cameras = instrument.Detectors.Cameras;
                // The name match ignores case; with no name the first camera is used, and an empty
                // list gives null.
                var camera = args.Length > 0 ? cameras.FirstOrDefault(c => string.Equals(c.Name, args[0], StringComparison.OrdinalIgnoreCase)) : cameras.FirstOrDefault();
                if (camera == null)
                {
                    Console.WriteLine($"no camera '{(args.Length > 0 ? args[0] : "")}'; cameras: {string.Join(", ", cameras.Select(c => c.Name))}");
                    return 1;
                }
                var acqParams = camera.GetDefaultAcqParams();
                // Width and height are taken only as a pair, and the area always starts at 0,0;
                // NAME with WIDTH alone keeps the default area.
                if (args.Length > 2)
                {
                    acqParams.Readout.Area = new System.Drawing.Rectangle(0, 0, int.Parse(args[1], Inv), int.Parse(args[2], Inv));
                }
                if (args.Length > 3)
                {
                    // Exposure in seconds, e.g. 0.25.
                    acqParams.Exposure.ExposureTime = D(args[3]);
                }
                if (args.Length > 4)
                {
                    var binning = int.Parse(args[4], Inv);
                    // The binning must match a supported binning's X; otherwise First throws
                    // InvalidOperationException, reported as a refusal.
                    acqParams.Readout.Binning = acqParams.Readout.SupportedBinnings.First(b => (int)b.X == binning);
                }
                if (flags.Contains("--counting"))
                {
                    // Linear-mode support is only printed; counting is switched on through the
                    // ICountingParams cast either way, which throws InvalidCastException if the
                    // parameters lack that interface.
                    Console.WriteLine($"counting: linear mode {(camera.Counting.IsLinearModeSupported ? "supported" : "not supported")}");
                    ((ICountingParams)acqParams).ElectronCounting = true;
                }
                string store = null;
                // fractions=N turns on intermediate images and stores each fraction individually
                // as an MRC file with the prefix "fractions" in the store folder.
                if (options.TryGetValue("fractions", out var fractions))
                {
                    var fractionating = camera.Fractionating;
                    var count = int.Parse(fractions, Inv);
                    // Without store=, a fresh folder named by a new Guid under the temp path keeps
                    // separate runs apart.
                    store = options.TryGetValue("store", out var folder) ? Path.GetFullPath(folder) : Path.Combine(Path.GetTempPath(), "tem-camera-fractions", Guid.NewGuid().ToString("N"));
                    var fractionatingParams = (IFractionatingParams)acqParams;
                    acqParams.Readout.IntermediateImages = true;
                    fractionatingParams.FractionStorageParameters = new ImageStorageParameters(store, "fractions", ImageFileFormat.Mrc, DoseFractionationOutputFormat.Individual);
                    fractionatingParams.FractionationType = Fractionation(fractionating, count);
                }
                // The camera is inserted before any acquisition unless it already is.
                if (camera.InsertionState != DetectorInsertionState.Inserted)
                {
                    camera.Insert();
                }
                if (flags.Contains("--live"))
                {
                    var live = camera.ContinuousAcquisition;
                    // The result of activation is printed as the first frame, and the continuous
                    // acquisition is deactivated right after.
                    var first = instrument.Acquisition.ActivateCcdAcquisition(live, acqParams, 1);
                    PrintImage($"{camera.Name} live, first frame", first);
                    instrument.Acquisition.DeactivateCcdAcquisition(live);
                    Console.WriteLine("live acquisition stopped");
                    return 0;
                }
                // --live is handled above, so with both flags --live wins; otherwise --preview
                // selects the preview path.
                var result = flags.Contains("--preview") ? camera.Preview.AcquirePreviewImage(acqParams) : camera.AcquireImage(acqParams);
                PrintImage($"{camera.Name} ({camera.Type})", result.RawImage);
                // The image set is reported only when the result carries one.
                if (result.RawImageSet != null)
                {
                    Console.WriteLine($"image set: {result.RawImageSet.NumberOfImages} images");
                    PrintImage("image set, first image", result.RawImageSet.GetImage(0));
                }
                if (store != null)
                {
                    // A missing folder counts as zero files; only files directly in the folder are
                    // counted.
                    var files = Directory.Exists(store) ? Directory.GetFiles(store) : new string[0];
                    Console.WriteLine($"fractions stored: {files.Length} file(s) in {store}, {files.Sum(f => new FileInfo(f).Length)} bytes");
                }
                return 0;
            });
        }

        /// <summary>N equidistant fractions, or N one-frame fractions where the camera takes varidistant ones.</summary>
        private static IFractionationType Fractionation(IFractionating fractionating, int count)
        {
            if (fractionating.SupportsEquidistantFractionation)
            {
                var equidistant = new EquidistantFractionation();
                // The requested count is passed on unchanged.
                equidistant.SetNumberOfFractions(count);
                return equidistant;
            }
            // Fraction i is DoseFractionDefinition(i, i) for i = 1..count, e.g. count 3 gives
            // (1,1), (2,2), (3,3); count 0 gives an empty list.
            return new VaridistantFractionation { DoseFractions = Enumerable.Range(1, count).Select(i => (IDoseFractionDefinition)new DoseFractionDefinition(i, i)).ToList() };
        }

        [Verb("tem-stem", "[DETECTOR] [full|half|quarter] [DWELL_S] [BINNING] [gain=SEGMENT:G,...] [segments=SEGMENT,...]  acquire a STEM image by scanning (default: first detector, full, 1e-6 s), print its size and statistics; a segmented detector: set segment gains, print its segments, one image per segment named")]
        static int TemStem(string[] args)
        {
            var options = args.Where(a => a.Contains('=')).Select(a => a.Split(new[] { '=' }, 2)).ToDictionary(kv => kv[0].ToLowerInvariant(), kv => kv[1]);
            // Unlike tem-stage and tem-camera, arguments starting with -- stay positional here.
            args = args.Where(a => !a.Contains('=')).ToArray();
            return WithInstrument(instrument =>
            {
                // Switches to STEM before the detectors are listed.
                instrument.Mode = InstrumentMode.STEM;
                var detectors = instrument.Detectors.StemDetectors;
                var detector = args.Length > 0 ? detectors.FirstOrDefault(d => string.Equals(d.Name, args[0], StringComparison.OrdinalIgnoreCase)) : detectors.FirstOrDefault();
                if (detector == null)
                {
                    Console.WriteLine($"no STEM detector '{(args.Length > 0 ? args[0] : "")}'; detectors: {string.Join(", ", detectors.Select(d => d.Name))}");
                    return 1;
                }
                // Defaults are full size, a 1e-6 s dwell time and binning 1; an unknown size name
                // throws ArgumentException, reported as a refusal.
                var scanParams = new RasterScanParams
                {
                    Size = args.Length > 1 ? (RasterScanImageSize)Enum.Parse(typeof(RasterScanImageSize), args[1], true) : RasterScanImageSize.Full,
                    DwellTime = args.Length > 2 ? D(args[2]) : 1e-6,
                    Binning = args.Length > 3 ? int.Parse(args[3], Inv) : 1,
                };
                // Only a segmented detector uses gain= and segments=; for any other detector both
                // options are ignored.
                if (detector is IMultiSegmentStemDetector segmented)
                {
                    var segments = segmented.Segments.ToList();
                    if (options.TryGetValue("gain", out var gains))
                    {
                        // gain=A:0.5,B:2 sets segment A's gain to 0.5 and B's to 2; names match
                        // case-sensitively, and an unknown name makes First throw
                        // InvalidOperationException.
                        foreach (var gain in gains.Split(',').Select(g => g.Split(':')))
                        {
                            segments.First(x => x.Name == gain[0]).Gain = D(gain[1]);
                        }
                    }
                    // Printed after the gains are set, so it shows the new values.
                    Console.WriteLine($"segments: {string.Join(", ", segments.Select(x => $"{x.Name} (gain {F(x.Gain)}, offset {F(x.Offset)})"))}");
                    if (options.TryGetValue("segments", out var names))
                    {
                        // Maps this detector's name to the listed segment names; each returned
                        // key/value pair is printed with its key as the source, and the single
                        // acquisition below is skipped.
                        scanParams.EnabledSegmentNames = new Dictionary<string, IEnumerable<string>> { [detector.Name] = names.Split(',') };
                        foreach (var image in instrument.Acquisition.AcquireImages(new List<IScanningDetector> { detector }, scanParams))
                        {
                            PrintImage(image.Key, image.Value);
                        }
                        return 0;
                    }
                }
                // The plain path, for unsegmented detectors or segmented ones without segments=.
                PrintImage(detector.Name, instrument.Acquisition.AcquireImage(detector, scanParams));
                return 0;
            });
        }

        private static void PrintImage(string source, Rendario.Imaging.RawImage image)
        {
            // min and max start at the opposite extremes so the first pixel replaces both; an
            // empty image leaves them unchanged and gives a NaN mean (0/0).
            double sum = 0, min = double.MaxValue, max = double.MinValue;
            int width = image.Descriptor.Width, height = image.Descriptor.Height;
            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    var v = image.GetValue(x, y);
                    sum += v;
                    min = Math.Min(min, v);
                    max = Math.Max(max, v);
                }
            }
            // Multiplying as double keeps width × height from overflowing int (65536 × 65536
            // would); e.g. a 2 × 2 image of 1, 2, 3, 4 gives mean 2.5, min 1, max 4.
            Console.WriteLine($"image from {source}: {width} x {height}, {image.Descriptor.Bits} bits, mean {F(sum / (width * (double)height))}, min {F(min)}, max {F(max)}");
        }

        [Verb("tem-autoloader", "[load SLOT | unload]...  initialize the autoloader when locked out, print the cassette inventory (slots from 0), run the given loads and unloads in order, print it again")]
        static int TemAutoloader(string[] args)
        {
            return WithInstrument(instrument =>
            {
                var autoloader = instrument.AutoLoader;
                Console.WriteLine($"autoloader available: {autoloader.IsAvailable}  state: {autoloader.State}  slots: {autoloader.NumberOfCassetteSlots}");
                // An unavailable autoloader ends the verb with 1 after its state is printed.
                if (!autoloader.IsAvailable)
                {
                    return 1;
                }
                // Initialize is called only in the Lockedout state; any other state goes straight
                // to the inventory.
                if (autoloader.State == AutoloaderState.Lockedout)
                {
                    autoloader.Initialize();
                    Console.WriteLine($"initialized: state {autoloader.State}");
                }
                PrintInventory(autoloader);
                for (var i = 0; i < args.Length; i++)
                {
                    // Steps run strictly in order; an unknown step returns 2 after the earlier
                    // steps have already run.
                    switch (args[i].ToLowerInvariant())
                    {
                        case "load":
                            // load consumes the next argument as its slot, counted from 0; load as
                            // the last argument throws IndexOutOfRangeException.
                            var slot = int.Parse(args[++i], Inv);
                            autoloader.LoadCartridge(slot);
                            Console.WriteLine($"loaded slot {slot}");
                            break;
                        case "unload":
                            autoloader.UnloadCartridge();
                            Console.WriteLine("unloaded");
                            break;
                        default:
                            Console.WriteLine($"unknown step: {args[i]}");
                            return 2;
                    }
                }
                // The inventory is printed a second time only when steps were given.
                if (args.Length > 0)
                {
                    PrintInventory(autoloader);
                }
                return 0;
            });
        }

        private static void PrintInventory(IAutoloader autoloader)
        {
            // Sorted by slot key, so the printed order does not depend on the order the inventory
            // returns.
            foreach (var slot in autoloader.GetCassetteInventory().OrderBy(s => s.Key))
            {
                Console.WriteLine($"  slot {slot.Key}: {slot.Value}");
            }
            // A negative origin slot means no cartridge is on the stage.
            Console.WriteLine($"  on stage: {(autoloader.StageCartridgeOriginSlot >= 0 ? "cartridge from slot " + autoloader.StageCartridgeOriginSlot : "none")}");
        }

        [Verb("tem-temperature", "[--refill]  print the temperature control: dewars, refrigerant levels, nitrogen temperature (--refill: fill the dewars first and wait until filling stops)")]
        static int TemTemperature(string[] args)
        {
            return WithInstrument(instrument =>
            {
                var temperature = instrument.TemperatureControl;
                Console.WriteLine($"temperature control available: {temperature.IsAvailable}");
                if (!temperature.IsAvailable)
                {
                    return 1;
                }
                // Filling runs before the dewars and levels are printed, so those readings come
                // after it.
                if (args.Contains("--refill"))
                {
                    var fill = temperature.FillDewars;
                    Console.WriteLine($"dewar refill available: {fill.IsAvailable}");
                    if (!fill.IsAvailable)
                    {
                        return 1;
                    }
                    fill.Run();
                    // DewarsBusyFilling is read once, after Run has returned.
                    Console.WriteLine($"refilled: dewars busy filling: {fill.DewarsBusyFilling}");
                }
                // Every DewarId value is queried, present or not.
                foreach (DewarId dewar in Enum.GetValues(typeof(DewarId)))
                {
                    Console.WriteLine($"dewar {dewar}: {(temperature.IsDewarPresent(dewar) ? "present" : "absent")}");
                }
                foreach (RefrigerantLevels level in Enum.GetValues(typeof(RefrigerantLevels)))
                {
                    try
                    {
                        Console.WriteLine($"level {level}: {F(temperature.GetRefrigerantLevel(level))}");
                    }
                    catch (TemperatureControlException e)
                    {
                        // A level that cannot be read prints the exception's message, and the loop
                        // goes on with the next level.
                        Console.WriteLine($"level {level}: {e.Message}");
                    }
                }
                Console.WriteLine($"at nitrogen temperature: {temperature.IsSystemAtNitrogenTemperature()}");
                return 0;
            });
        }

        [Verb("tem-licence", "  the service-mode licence check (dongle features through Rendario.Licensing.TEM): prints granted or refused")]
        static int TemLicence(string[] args)
        {
            return WithInstrument(instrument =>
            {
                // Both dongles are queried, but only the service dongle decides the exit code.
                var service = instrument.Dongle.IsServiceDonglePresent();
                var factory = instrument.Dongle.IsFactoryDonglePresent();
                Console.WriteLine($"service mode: {(service ? "granted" : "refused")}");
                Console.WriteLine($"factory mode: {(factory ? "granted" : "refused")}");
                return service ? 0 : 1;
            });
        }

        [Verb("tem-offload", "HOST PORT STORAGE_ROOT [CAMERA] [fractions=N] [count=K] [server=VERSION] [--eer] [--missing]  dose-fractionated acquisitions (default BM-Falcon, 4 fractions, 1 acquisition) in an acquisition run of the camera offload service, registered at the DMP: the driver offloads the fractions the camera writes into the service's storage STORAGE_ROOT (a Falcon's through the service, a BioQuantum's file by file, a Ceta-F's registered); --eer: EER fractions of a Falcon 4 (server 7.3 or later) and its gain reference registered; prints each acquisition, the run's offload jobs and the files stored for the run (--missing: the camera's storage is not the service's, so the offload fails and the next acquisition is refused)")]
        static int TemOffload(string[] args)
        {
            var missing = args.Contains("--missing");
            var eer = args.Contains("--eer");
            var options = args.Where(a => a.Contains('=')).Select(a => a.Split(new[] { '=' }, 2)).ToDictionary(kv => kv[0].ToLowerInvariant(), kv => kv[1]);
            // What remains is HOST PORT STORAGE_ROOT [CAMERA], in that order.
            args = args.Where(a => !a.StartsWith("--") && !a.Contains('=')).ToArray();
            // Returns 2 before any service is contacted or any instrument created.
            if (args.Length < 3)
            {
                Console.WriteLine("usage: tem-offload HOST PORT STORAGE_ROOT [CAMERA] [fractions=N] [count=K] [server=VERSION] [--eer] [--missing]");
                return 2;
            }
            var fractions = options.TryGetValue("fractions", out var f) ? int.Parse(f, Inv) : 4;
            // The count defaults to 2 with --missing and 1 otherwise, so --missing alone gives a
            // second acquisition after the failed offload.
            var count = options.TryGetValue("count", out var c) ? int.Parse(c, Inv) : missing ? 2 : 1;
            if (options.TryGetValue("server", out var version))
            {
                // Set before the instrument is created in WithInstrument below.
                MicroscopeStub.SimulatedMicroscope.Current.ServerVersion = version;
            }
            // The storage root with its closing separator: the names the driver makes relative to it start without one.
            var root = Path.GetFullPath(args[2]).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var factory = new ProxyFactory();
            var host = args[0];
            // The port must parse as an unsigned integer.
            var port = uint.Parse(args[1], Inv);
            var cameraOffload = factory.Get<CameraOffloadProxy>(host, port);
            StartAcquisitionRunParameters2 run;
            try
            {
                // The run is started before the instrument exists, with a 10 s timeout.
                run = cameraOffload.StartAcquisitionRun(new StartAcquisitionRunParameters2 { ProviderId = "host", SessionId = Guid.NewGuid().ToString() }, TimeSpan.FromSeconds(10));
            }
            catch (InvalidOperationException e)
            {
                // Only InvalidOperationException is reported here; no instrument exists yet, so
                // nothing needs destroying.
                Console.WriteLine($"camera offload service at {host}:{port}: {e.Message}");
                return 1;
            }
            Console.WriteLine($"acquisition run {run.AcquisitionRunId} started");
            // Filled by the update handler and read after the acquisitions; keyed by job id, so a
            // later completed update of the same job replaces the earlier one.
            var jobs = new System.Collections.Concurrent.ConcurrentDictionary<string, CameraOffloadJobModel>();
            // Both proxies are disposed at the end of the block, after the finally below has
            // stopped the run and cleared the access point.
            using (var updates = factory.Get<CameraOffloadUpdatesProxy>(host, port))
            using (var scheduler = new CameraOffloadJobScheduler(cameraOffload, updates))
            {
                // The application's bootstrapper provides the scheduler the driver's offload wrapper uses.
                AccessPoint<ICameraOffloadJobScheduler>.Instance = scheduler;
                updates.Events.CameraOffloadJobUpdated += update =>
                {
                    // Only completed jobs of this run are kept.
                    if (update.CameraOffloadJob.AcquisitionRunId == run.AcquisitionRunId && update.CameraOffloadJob.IsCompleted) jobs[update.CameraOffloadJob.CameraOffloadJobId] = update.CameraOffloadJob;
                };
                // The application's configuration: the BioQuantum writes its fractions into the service's storage (--missing: its own).
                var configuration = new OmpConfigurationBase { BioQuantumCameraDetectorRootStoragePath = missing ? new StorageServerWrapper.Shared.StorageServerFactoryMultiCamera().StorageRoot : root };
                try
                {
                    // WithInstrument receives the configuration above, so the instrument is
                    // created with that BioQuantum storage path.
                    return WithInstrument(instrument =>
                    {
                        var cameras = instrument.Detectors.Cameras;
                        // BM-Falcon is used when no camera name is given; the match ignores case.
                        var name = args.Length > 3 ? args[3] : "BM-Falcon";
                        var camera = cameras.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
                        if (camera == null)
                        {
                            Console.WriteLine($"no camera {name}; cameras: {string.Join(", ", cameras.Select(x => x.Name))}");
                            return 1;
                        }
                        // The camera's storage server writes into the offload service's storage (unless --missing).
                        if (!missing)
                        {
                            // Points the current SimulatedMicroscope's camera of that name at the
                            // storage root; First throws InvalidOperationException if no
                            // SimulatedCamera has the name.
                            MicroscopeStub.SimulatedMicroscope.Current.CameraList.OfType<IomAcquisitionCameraRCW.SimulatedCamera>().First(x => x.Name == camera.Name).StorageRoot = root;
                        }
                        // Acquisitions are numbered from 1; i is both the file-name prefix and the
                        // least number of ended offloads awaited.
                        for (var i = 1; i <= count; i++)
                        {
                            var acqParams = camera.GetDefaultAcqParams();
                            // Each acquisition reads a 256 × 256 area at eighth-sensor readout
                            // with a 0.1 s exposure.
                            acqParams.Readout.Area = new System.Drawing.Rectangle(0, 0, 256, 256);
                            acqParams.Readout.FixedReadoutArea = CameraReadoutArea.EighthSensor;
                            acqParams.Exposure.ExposureTime = 0.1;
                            acqParams.Readout.IntermediateImages = true;
                            // Without IFractionatingParams there are no fractions to offload, and
                            // the verb returns 1.
                            if (!(acqParams is IFractionatingParams fractionating))
                            {
                                Console.WriteLine($"{camera.Name} does not record dose fractions: nothing to offload");
                                return 1;
                            }
                            // --eer replaces the N-fraction setting, so fractions= is then unused.
                            fractionating.FractionationType = eer ? new EerFractionation() : Fractionation(camera.Fractionating, fractions);
                            // Files go into a folder named after the run id with the acquisition
                            // number as prefix, e.g. 2_ for the second; the gain reference image
                            // is stored only with --eer.
                            fractionating.FractionStorageParameters = new DMPImageStorageParameters
                            {
                                AcquisitionRunId = run.AcquisitionRunId, RegisterAtDMP = true, Path = run.AcquisitionRunId, FileNamePrefix = $"{i}_",
                                FileFormat = ImageFileFormat.Mrc, DoseFractionationOutputFormat = DoseFractionationOutputFormat.Individual, StoreGainReferenceImage = eer,
                            };
                            if (camera.InsertionState != DetectorInsertionState.Inserted) camera.Insert();
                            PrintImage($"acquisition {i} on {camera.Name}", camera.AcquireImage(acqParams).RawImage);
                            // The offloads of the run, and those the driver schedules after them, end before the next acquisition checks them.
                            var until = DateTime.UtcNow.AddSeconds(60);
                            // quietSince restarts on every change; the loop ends once nothing has
                            // changed for over a second, or after 60 s in all.
                            var quietSince = DateTime.UtcNow;
                            // Starting at -1 makes the first poll always count as a change.
                            var done = -1;
                            AcquisitionRunModel state;
                            while (true)
                            {
                                state = cameraOffload.GetAcquisitionRun(run.AcquisitionRunId, TimeSpan.FromSeconds(10));
                                // Ended offloads are finished plus failed, e.g. 3 finished and 1
                                // failed gives 4.
                                var now = (int)(state.NrOfFinishedOffloads + state.NrOfFailedOffloads);
                                // Restarts the quiet timer while any offload is in progress, while
                                // fewer than i have ended, or when the total changed since the
                                // last poll; e.g. for i = 2 with totals 1, 2, 2, 2 the wait ends
                                // once 2 has held for over a second.
                                if (state.NrOfInProgressOffloads > 0 || now < i || now != done) quietSince = DateTime.UtcNow;
                                done = now;
                                // The 60 s deadline ends the wait even with offloads still in
                                // progress, and the line printed below then shows them.
                                if (DateTime.UtcNow - quietSince > TimeSpan.FromSeconds(1) || DateTime.UtcNow > until) break;
                                // Polls every 100 ms.
                                System.Threading.Thread.Sleep(100);
                            }
                            Console.WriteLine($"run: {state.NrOfFinishedOffloads} offloaded, {state.NrOfFailedOffloads} failed, {state.NrOfInProgressOffloads} in progress, {state.BytesOffloaded} bytes");
                        }
                        // A short pause after the last acquisition, before the jobs collected by
                        // the handler are read.
                        System.Threading.Thread.Sleep(200);
                        // Jobs are listed in the order they were scheduled.
                        foreach (var job in jobs.Values.OrderBy(j => j.ScheduledAtUtc))
                        {
                            Console.WriteLine($"  offload job {job.AcquisitionImageType} {job.Status}: {job.BytesOffloaded} bytes at {job.RelativeAcquisitionFileLocation} ({job.OffloadAction})");
                        }
                        // Only files under the run's folder in the storage root are listed, sorted
                        // ordinally; stripping the root makes each printed name start with the run
                        // id.
                        var stored = Path.Combine(root, run.AcquisitionRunId);
                        foreach (var file in Directory.Exists(stored) ? Directory.GetFiles(stored, "*", SearchOption.AllDirectories).OrderBy(x => x, StringComparer.Ordinal) : Enumerable.Empty<string>())
                        {
                            Console.WriteLine($"  stored {file.Substring(root.Length)}: {new FileInfo(file).Length} bytes");
                        }
                        return 0;
                    }, configuration);
                }
                finally
                {
                    // Stops the run whether the job returned, was refused or threw, and only then
                    // clears the scheduler access point, before the using block disposes the
                    // scheduler.
                    cameraOffload.StopAcquisitionRun(run.AcquisitionRunId, TimeSpan.FromSeconds(10));
                    AccessPoint<ICameraOffloadJobScheduler>.Instance = null;
                }
            }
        }
    }
}
