// Jobs of part 026 on the subsystems of the simulated microscope beside optics, stage and cameras: the vacuum and
// the pillar parts (energy filter, monochromator, probe corrector, distortion correction, projection and beam
// alignments, screen, vibration isolation, CMOS protector, EDX detectors, health monitoring). Each verb creates the
// instrument as the host application does, runs its job through the OMP interface and prints what the driver returns.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Types;
using Rendario.Types;

namespace Host
{
    public static class VerbsMicroscopeParts
    {
        /// <summary>
        /// Parsing and printing both use the invariant culture, so decimal points are always '.'
        /// whatever the machine's regional settings are.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Accepts signs, exponents and a '.' decimal point, as in "-1.5e-3"; a thousands separator
        /// is not allowed, so "1,5" throws a FormatException.
        /// </summary>
        private static double D(string s) => double.Parse(s, NumberStyles.Float, Inv);
        /// <summary>
        /// Up to six significant digits: 0.000123456789 prints as 0.000123457, and 1234567 prints
        /// as 1.23457E+06.
        /// </summary>
        private static string F(double v) => v.ToString("G6", Inv);
        /// <summary>
        /// "1.5,-2" gives [1.5, -2]. The element count is not checked: callers read p[0] and p[1],
        /// so a single number throws IndexOutOfRangeException and any third value is ignored.
        /// </summary>
        private static double[] Pair(string v) => v.Split(',').Select(D).ToArray();
        /// <summary>
        /// Writes the same "x,y" shape that Pair reads, so a printed value can be passed back as an
        /// option.
        /// </summary>
        private static string P(double x, double y) => $"{F(x)},{F(y)}";

        /// <summary>KEY=VALUE arguments in their order; null when one is not of that form.</summary>
        private static List<KeyValuePair<string, string>> Options(IEnumerable<string> args)
        {
            // Duplicate keys are kept, and the verbs apply them in the order given. An empty
            // argument list gives an empty list, not null.
            var options = new List<KeyValuePair<string, string>>();
            foreach (var arg in args)
            {
                // The count of 2 splits at the first '=' only, so "aperture=a=b" gives the key
                // "aperture" and the value "a=b".
                var kv = arg.Split(new[] { '=' }, 2);
                if (kv.Length != 2)
                {
                    Console.WriteLine($"not key=value: {arg}");
                    // The message is printed here, so callers only turn null into exit code 2
                    // without printing again.
                    return null;
                }
                // Keys are lowercased so they match the lowercase case labels; values keep their
                // case because some comparisons on them are exact.
                options.Add(new KeyValuePair<string, string>(kv[0].ToLowerInvariant(), kv[1]));
            }
            return options;
        }

        [Verb("tem-vacuum", "[valves=open|closed] [cycle=column|autoloader]...  set the column valves, run buffer cycles, print the vacuum state, gauges and buffer cycles")]
        static int TemVacuum(string[] args)
        {
            var options = Options(args);
            // Exit code 2 marks bad usage throughout this class; 0 marks success.
            if (options == null) return 2;
            // The job runs inside the callback given to VerbsMicroscope.WithInstrument, which
            // supplies the instrument. The callback returns 0, or 2 at the first unknown option.
            return VerbsMicroscope.WithInstrument(instrument =>
            {
                var vacuum = instrument.Vacuum;
                // Options take effect one by one in command-line order, so "cycle=column
                // valves=closed" runs the buffer cycle before the valves close.
                foreach (var option in options)
                {
                    switch (option.Key)
                    {
                        case "valves":
                            // Any value that starts with "open", ignoring case (such as "Opened"),
                            // opens the valves. Every other value, including a typo, closes them.
                            vacuum.ColumnValves = option.Value.StartsWith("open", StringComparison.OrdinalIgnoreCase) ? ValveState.Open : ValveState.Close;
                            break;
                        // The value is compared case-sensitively, so "cycle=Column" falls through
                        // to the default branch and returns 2.
                        case "cycle" when option.Value == "column":
                            vacuum.ColumnBufferCycle.StartBufferCycle();
                            Console.WriteLine("column buffer cycle run");
                            break;
                        case "cycle" when option.Value == "autoloader":
                            vacuum.AutoLoaderBufferCycle.StartBufferCycle();
                            Console.WriteLine("autoloader buffer cycle run");
                            break;
                        default:
                            Console.WriteLine($"unknown option: {option.Key}={option.Value}");
                            // Options handled before this one stay applied, but the status lines
                            // below are not printed.
                            return 2;
                    }
                }
                // The state is read back after every option has been applied, so it shows what the
                // driver reports, not what was requested.
                Console.WriteLine($"vacuum: {vacuum.Status}  column valves: {vacuum.ColumnValves}  airlock TMP: {vacuum.AirlockTMPState}");
                foreach (var gauge in vacuum.Gauges)
                {
                    Console.WriteLine($"  gauge {gauge.Name}: {gauge.State}, {F(gauge.Pressure)} mbar{(gauge.IsUnderflow ? " (underflow)" : "")}{(gauge.IsOverflow ? " (overflow)" : "")}, trip {gauge.TripInterval}");
                }
                Console.WriteLine($"buffer cycles: column {vacuum.ColumnBufferCycle.BufferCycleState}, autoloader {vacuum.AutoLoaderBufferCycle.BufferCycleState}");
                return 0;
            });
        }

        [Verb("tem-pillar", "SUBSYSTEM [KEY=VALUE]...  set and print a part of the column: energy-filter [mode=Off|Imaging|Spectroscopy] [slit=in|out] [width=EV] [shift=EV] [ht=EV] [drift=V] [adjust=V] [aperture=NAME]; monochromator; probe-corrector [3fold=X,Y] [coma=X,Y] [coarse=X,Y]; distortion [distortion=X,Y] [correction=X,Y] [collection=X,Y;X,Y...]; projection [image=X,Y] [diffraction=X,Y] [magcorrection=X,Y]; beam [ac-tilt=X,Y] [ac-shift=X,Y] [dc-tilt=X,Y] [dc-shift=X,Y]; screen [position=lowered|raised] [measure=1]; ivis; cmos; edx [insert=1|retract=1] [enable=1|disable=1] [bins=N] [dispersion=EV] [shaping=S] [task=1]; health PUBLISHER [start=1] [stop=1] [KEY=NUMBER|true|false]")]
        static int TemPillar(string[] args)
        {
            // The first argument names the subsystem; without it there is nothing to dispatch on.
            if (args.Length == 0)
            {
                Console.WriteLine("usage: tem-pillar SUBSYSTEM [KEY=VALUE]...");
                return 2;
            }
            var subsystem = args[0].ToLowerInvariant();
            // For "health" only, the second argument is a publisher name rather than a key=value
            // pair. "health" on its own leaves the publisher null.
            var publisher = subsystem == "health" && args.Length > 1 ? args[1] : null;
            // Skips the subsystem and, when present, the publisher, so only key=value pairs reach
            // Options.
            var options = Options(args.Skip(publisher == null ? 1 : 2));
            if (options == null) return 2;
            return VerbsMicroscope.WithInstrument(instrument =>
            {
                var optics = instrument.Column.Optics;
                switch (subsystem)
                {
                    case "energy-filter": return EnergyFilter(optics.EnergyFilter, options);
                    case "monochromator":
                        Console.WriteLine($"monochromator: {instrument.Column.Source.Monochromator.State}");
                        return 0;
                    case "probe-corrector":
                        var corrector = optics.ProbeCorrector;
                        foreach (var option in options)
                        {
                            // The value is parsed before the key is matched, so every
                            // probe-corrector option needs a numeric pair. A non-numeric value
                            // throws before the unknown-option branch is reached.
                            var p = Pair(option.Value);
                            switch (option.Key)
                            {
                                case "3fold": corrector.CondenserStigmator3Fold = new PointD(p[0], p[1]); break;
                                case "coma": corrector.CondenserStigmatorComa = new PointD(p[0], p[1]); break;
                                case "coarse": corrector.CondenserStigmatorCoarse = new PointD(p[0], p[1]); break;
                                default: return Unknown(option);
                            }
                        }
                        // Each stigmator is read back from the corrector after the settings, so
                        // the line shows the values the driver holds.
                        Console.WriteLine($"probe corrector: 3-fold {P(corrector.CondenserStigmator3Fold.X, corrector.CondenserStigmator3Fold.Y)}, coma {P(corrector.CondenserStigmatorComa.X, corrector.CondenserStigmatorComa.Y)}, coarse {P(corrector.CondenserStigmatorCoarse.X, corrector.CondenserStigmatorCoarse.Y)}");
                        return 0;
                    case "distortion":
                        var distortion = optics.DistortionCorrection;
                        foreach (var option in options)
                        {
                            switch (option.Key)
                            {
                                case "distortion": distortion.Distortion = Vector(option.Value); break;
                                case "correction": distortion.DistortionCorrect = Vector(option.Value); break;
                                case "collection":
                                    // "1,2;3,4" gives two vectors, (1,2) and (3,4). The new
                                    // collection replaces the whole existing one; it is not merged
                                    // with it.
                                    var collection = new VectorCollection();
                                    collection.AddRange(option.Value.Split(';').Select(Vector));
                                    distortion.DistortionCorrectionCollection = collection;
                                    break;
                                default: return Unknown(option);
                            }
                        }
                        // StigToStig is only read here. Its four entries are printed in row order:
                        // A11 A12 A21 A22.
                        var stig = distortion.StigToStig;
                        Console.WriteLine($"distortion: {P(distortion.Distortion.X, distortion.Distortion.Y)}  correction: {P(distortion.DistortionCorrect.X, distortion.DistortionCorrect.Y)}");
                        Console.WriteLine($"correction collection: {string.Join("; ", distortion.DistortionCorrectionCollection.Select(v => P(v.X, v.Y)))}  stig to stig: {F(stig.A11)} {F(stig.A12)} {F(stig.A21)} {F(stig.A22)}");
                        return 0;
                    case "projection":
                        var alignments = optics.Projection.Alignments;
                        foreach (var option in options)
                        {
                            switch (option.Key)
                            {
                                // Size narrows each parsed double to float, so the stored shift
                                // holds only single precision.
                                case "image": alignments.ImageShift = Size(option.Value); break;
                                case "diffraction": alignments.DiffractionShift = Size(option.Value); break;
                                case "magcorrection": alignments.MagnificationCorrection = Size(option.Value); break;
                                default: return Unknown(option);
                            }
                        }
                        Console.WriteLine($"projection alignments: image shift {P(alignments.ImageShift.Width, alignments.ImageShift.Height)}, diffraction shift {P(alignments.DiffractionShift.Width, alignments.DiffractionShift.Height)}, magnification correction {P(alignments.MagnificationCorrection.Width, alignments.MagnificationCorrection.Height)}");
                        return 0;
                    case "beam":
                        var ac = optics.BeamAcDeflectorAlignments;
                        // Both deflector alignment objects are fetched up front.
                        // AreCondenserDcDeflectorAlignmentsAvailable is only printed and does not
                        // block the dc-tilt or dc-shift options.
                        var dc = optics.CondenserDcDeflectorAlignments;
                        foreach (var option in options)
                        {
                            switch (option.Key)
                            {
                                case "ac-tilt": ac.Tilt = Vector(option.Value); break;
                                case "ac-shift": ac.Shift = Vector(option.Value); break;
                                case "dc-tilt": dc.Tilt = Vector(option.Value); break;
                                case "dc-shift": dc.Shift = Vector(option.Value); break;
                                default: return Unknown(option);
                            }
                        }
                        Console.WriteLine($"beam AC deflector: tilt {P(ac.Tilt.X, ac.Tilt.Y)}, shift {P(ac.Shift.X, ac.Shift.Y)}");
                        Console.WriteLine($"condenser DC deflector (available: {optics.AreCondenserDcDeflectorAlignmentsAvailable}): tilt {P(dc.Tilt.X, dc.Tilt.Y)}, shift {P(dc.Shift.X, dc.Shift.Y)}");
                        return 0;
                    case "screen":
                        var screen = instrument.Screen;
                        foreach (var option in options)
                        {
                            switch (option.Key)
                            {
                                // The enum name is matched ignoring case, so "Raised" and "raised"
                                // both work. A name that is not in ScreenPosition throws an
                                // ArgumentException.
                                case "position": screen.SetScreenPosition((ScreenPosition)Enum.Parse(typeof(ScreenPosition), option.Value, true)); break;
                                // The value is ignored and each occurrence measures again, so
                                // "measure=0" still takes a measurement.
                                case "measure": Console.WriteLine($"measured screen current: {F(screen.MeasureScreenCurrent())} A"); break;
                                default: return Unknown(option);
                            }
                        }
                        Console.WriteLine($"screen: {screen.ScreenPosition}  small screen: {screen.SmallScreenPosition}  last screen current: {F(screen.ScreenCurrent)} A");
                        return 0;
                    case "ivis":
                        Console.WriteLine($"vibration isolation configured: {instrument.Configuration.IsIntegratedVibrationIsolationSystemConfigured}  state: {instrument.IntegratedVibrationIsolationSystem.State}");
                        return 0;
                    case "cmos":
                        Console.WriteLine($"CMOS protector: {instrument.CmosProtector.GetState()}");
                        return 0;
                    case "edx": return Edx(instrument, options);
                    case "health": return Health(instrument, publisher, options);
                    default:
                        Console.WriteLine($"unknown subsystem: {subsystem}");
                        return 2;
                }
            });
        }

        /// <summary>
        /// Prints the offending pair and returns 2, so each switch can abort with "return
        /// Unknown(option)".
        /// </summary>
        private static int Unknown(KeyValuePair<string, string> option)
        {
            Console.WriteLine($"unknown option: {option.Key}={option.Value}");
            return 2;
        }

        /// <summary>
        /// Needs exactly the "x,y" form that Pair accepts; a single number throws.
        /// </summary>
        private static Vector Vector(string value)
        {
            var p = Pair(value);
            return new Vector(p[0], p[1]);
        }

        /// <summary>
        /// 0.1 is stored as the nearest float, about 0.100000001, which F prints back as 0.1.
        /// </summary>
        private static SizeF Size(string value)
        {
            var p = Pair(value);
            return new SizeF((float)p[0], (float)p[1]);
        }

        /// <summary>
        /// Applies the options in order and then prints the filter's full state with the ranges the
        /// driver reports. Values are not checked against those ranges here.
        /// </summary>
        private static int EnergyFilter(IEnergyFilter filter, List<KeyValuePair<string, string>> options)
        {
            foreach (var option in options)
            {
                switch (option.Key)
                {
                    // The mode name is matched ignoring case. An unknown name throws rather than
                    // returning 2.
                    case "mode": filter.Mode = (EnergyFilterMode)Enum.Parse(typeof(EnergyFilterMode), option.Value, true); break;
                    // Only the exact values "in" and "out" match; "IN" or "inserted" reaches the
                    // default branch and returns 2.
                    case "slit" when option.Value == "in": filter.InsertSlit(); break;
                    case "slit" when option.Value == "out": filter.RetractSlit(); break;
                    case "width": filter.SlitWidth = D(option.Value); break;
                    case "shift": filter.PrismEnergyShift = D(option.Value); break;
                    case "ht": filter.HighTensionOffset = D(option.Value); break;
                    case "drift": filter.DriftTubeVoltage = D(option.Value); break;
                    case "adjust": filter.AdjustVoltage = D(option.Value); break;
                    case "aperture": filter.SelectAperture(option.Value); break;
                    default: return Unknown(option);
                }
            }
            Console.WriteLine($"energy filter {filter.Name} ({filter.Type}): {filter.Status}, mode {filter.Mode} of {string.Join("/", filter.SupportedModes)}");
            var slit = filter.GetSlitWidthRange();
            // Slit availability is checked before insertion, so a filter without a slit prints
            // "not available" whatever IsSlitInserted says.
            Console.WriteLine($"slit: {(filter.IsSlitAvailable ? filter.IsSlitInserted ? "inserted" : "retracted" : "not available")}, width {F(filter.SlitWidth)} eV (range {F(slit.Minimum)} .. {F(slit.Maximum)})");
            var shift = filter.GetPrismEnergyShiftRange();
            var ht = filter.GetHighTensionOffsetRange();
            Console.WriteLine($"prism energy shift: {F(filter.PrismEnergyShift)} eV (range {F(shift.Minimum)} .. {F(shift.Maximum)})  high tension offset: {F(filter.HighTensionOffset)} eV (range {F(ht.Minimum)} .. {F(ht.Maximum)})");
            // The drift-tube voltage is hidden when unsupported, but the drift option above still
            // assigns it.
            Console.WriteLine($"drift tube: {(filter.IsDriftTubeSupported ? F(filter.DriftTubeVoltage) + " V" : "not supported")}  adjust voltage: {F(filter.AdjustVoltage)} V");
            Console.WriteLine($"aperture: {filter.GetSelectedApertureName()} of {string.Join(", ", filter.SupportedApertures)}");
            return 0;
        }

        private static int Edx(IInstrument instrument, List<KeyValuePair<string, string>> options)
        {
            // Every option is applied to each detector in turn, so "insert=1" inserts all EDX
            // detectors, one after another.
            var detectors = instrument.Detectors.EdxDetectors;
            Console.WriteLine($"EDX available: {instrument.Configuration.EdxAvailable}");
            foreach (var detector in detectors)
            {
                // A Super-X detector's task acquires into the contexts made on it.
                var context = (detector as ISuperXDetector)?.CreateContext();
                foreach (var option in options)
                {
                    switch (option.Key)
                    {
                        // As with enable and disable, only the key counts: "insert=0" still
                        // inserts.
                        case "insert": detector.Insert(); break;
                        case "retract": detector.Retract(); break;
                        case "enable": detector.Enable(); break;
                        case "disable": detector.Disable(); break;
                        // On a detector that is not Super-X, the guard fails and the default
                        // branch returns 2. This stops the loop over detectors, so later detectors
                        // are neither configured nor printed.
                        case "bins" when context != null: context.BinCount = int.Parse(option.Value, Inv); break;
                        case "dispersion" when context != null: context.Dispersion = D(option.Value); break;
                        case "shaping" when context != null: context.ShapingTime = D(option.Value); break;
                        case "task":
                            // The task is started, waited on until done and then stopped before
                            // the spectrum is read. Reading the context earlier could find no
                            // image yet.
                            var task = detector.CreateTask();
                            task.Start();
                            task.Wait();
                            task.Stop();
                            // For a detector without a context, Spectrum reports "no spectrum".
                            Console.WriteLine($"{detector.Name} task: {Spectrum(context)}");
                            break;
                        default: return Unknown(option);
                    }
                }
                Console.WriteLine($"{detector.Name} ({detector.CommercialName}, {detector.Type}): {detector.InsertionState}, {(detector.IsEnabled ? "enabled" : "disabled")}, {(detector.IsRetractable ? "retractable" : "fixed")}");
                Console.WriteLine($"  dispersions: {string.Join(", ", detector.Dispersions.Select(F))} eV/channel  shaping times: {string.Join(", ", detector.ShapingTimes.Select(F))} s");
                // The context line appears only for Super-X detectors. OffSet is shown although no
                // option sets it.
                if (context != null)
                    Console.WriteLine($"  context: {context.BinCount} bins, dispersion {F(context.Dispersion)} eV/channel, shaping time {F(context.ShapingTime)} s, offset {F(context.OffSet)} eV");
            }
            return 0;
        }

        /// <summary>The spectrum the task acquired into the context: channels, counts and the energy of the highest channel.</summary>
        private static string Spectrum(IEdxDetectorContext context)
        {
            // A null context and a missing latest image both end in "no spectrum".
            var spectrum = context?.Output.LatestImage;
            if (spectrum == null) return "no spectrum";
            // The spectrum is read as a single row: each x from 0 to Width-1 is one channel, and
            // its value at row 0 is that channel's count.
            var counts = Enumerable.Range(0, spectrum.Descriptor.Width).Select(x => spectrum.GetValue(x, 0)).ToList();
            // IndexOf finds the first maximum, so ties go to the lowest channel.
            var peak = counts.IndexOf(counts.Max());
            // The energy is the centre of the peak channel: with offset 0 eV, dispersion 10
            // eV/channel and peak 100, it gives 0 + 100.5 × 10 = 1005 eV.
            return $"spectrum of {counts.Count} channels, {F(counts.Sum())} counts, highest at {F(context.OffSet + (peak + 0.5) * context.Dispersion)} eV";
        }

        private static int Health(IInstrument instrument, string publisher, List<KeyValuePair<string, string>> options)
        {
            // The publisher given after "health" selects both the monitoring object and its
            // parameter set, and it may be null when none was given.
            var monitoring = instrument.GetHealthMonitoring(publisher);
            var parameters = instrument.GetHealthMonitoringParameters(publisher);
            Console.WriteLine($"health monitoring available: {instrument.Configuration.HealthMonitoringAvailable}");
            foreach (var option in options)
            {
                switch (option.Key)
                {
                    // Only the key matters for start and stop, so "start=0" still starts
                    // monitoring.
                    case "start": monitoring.StartHealthMonitoring(); break;
                    case "stop": monitoring.StopHealthMonitoring(); break;
                    default:
                        // The value's type is guessed in order: bool first ("false" gives a bool),
                        // then an integer that fits in int ("10" goes to SetLongParameter), then
                        // double ("2.5"). Something like "abc" throws a FormatException; a whole
                        // number outside int range, such as 5000000000, is set as a double.
                        if (bool.TryParse(option.Value, out var flag)) parameters.SetBoolParameter(option.Key, flag);
                        else if (int.TryParse(option.Value, NumberStyles.Integer, Inv, out var number)) parameters.SetLongParameter(option.Key, number);
                        else parameters.SetDoubleParameter(option.Key, D(option.Value));
                        Console.WriteLine($"parameter {option.Key}: {option.Value}");
                        break;
                }
            }
            // The collection is enumerated while holding a lock on the collection object itself.
            // This keeps it from changing during the sort only for code that locks the same
            // object.
            lock (Rendario.Infra.InspectableData.HealthMonitor.Monitored)
            {
                // The names are sorted so the list prints in the same order on every run.
                Console.WriteLine($"monitored publishers: {string.Join(", ", Rendario.Infra.InspectableData.HealthMonitor.Monitored.OrderBy(x => x))}");
            }
            return 0;
        }
    }
}
