/*
 * Registers verbs that exercise chemical formula parsing, spectrum file reading, BSE grey-level
 * calibration, a quad-to-quad coordinate transform, and writing and reading grey-level image
 * pyramids. All numbers are parsed and printed with the invariant culture. Each verb checks only
 * its argument count: with too few it prints a usage line and returns 2. Otherwise every verb
 * returns 0, except bse-calibrate, which returns 1 when its standards check fails. The two pyramid
 * verbs share PrintPyramidInfo, so a pyramid just written and one read back from disk print the
 * same summary.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.ProcessingTypes;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Utils.QSUtils;
using Rendario.Common.Pyramid;
using Welteren.Math;
using Welteren.MathLib;

namespace Host
{
    /// <summary>
    /// Jobs of the basic parts (022 utilities, 017 basic types, 012 processing types, 024 maths, 029 report calculations).
    /// </summary>
    public static class VerbsBasic
    {
        /// <summary>
        /// Used for all parsing and formatting, so the decimal point reads and prints as '.'
        /// whatever the system locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private static double D(string s) => double.Parse(s, Inv);

        [Verb("formula", "FORMULA...  weight percent of each element, mean atomic number and calibrated BSE grey level")]
        static int Formula(string[] args)
        {
            if (args.Length == 0) { Console.WriteLine("usage: formula FORMULA..."); return 2; }
            var parser = new ChemicalFormulaParser();
            foreach (var formula in args)
            {
                var weights = parser.ParseWeightPercentage(formula);
                Console.WriteLine(formula);
                // Elements print in order of atomic number; for example, SiO2 lists O (Z=8) before
                // Si (Z=14).
                foreach (var kv in weights.OrderBy(k => k.Key.AtomicNumber))
                    Console.WriteLine(string.Format(Inv, "  {0,-3} Z={1,-3} {2,8:0.000} wt%", kv.Key.Symbol, kv.Key.AtomicNumber, kv.Value));
                Console.WriteLine(string.Format(Inv, "  mean Z {0:0.000}", parser.GetMeanAtomicNumberFromChemicalFormula(formula, false)));
                // The BSE estimate is on the 0 to 255 grey scale and comes from the formula alone,
                // without any calibration file.
                Console.WriteLine(string.Format(Inv, "  calibrated BSE {0:0.00} (8-bit)", TheoreticalBseCurveFactory.GetEstimatedBseForMaterial(formula)));
            }
            return 0;
        }

        [Verb("spectrum", "FILE(.spx|.msa|.ems) [--remove-zero-peak]  channels and energy calibration of a spectrum file")]
        static int ReadSpectrum(string[] args)
        {
            if (args.Length == 0) { Console.WriteLine("usage: spectrum FILE [--remove-zero-peak]"); return 2; }
            // The flag may appear anywhere, since Contains checks every argument.
            var removeZeroPeak = args.Contains("--remove-zero-peak");
            var file = args[0];
            // A .spx extension, matched case-insensitively, loads as SpxSpectrum. Every other
            // extension goes to EmsSpectrum, which the usage line gives for .msa and .ems.
            EmsSpectrum spectrum = string.Equals(Path.GetExtension(file), ".spx", StringComparison.OrdinalIgnoreCase)
                ? SpxSpectrum.LoadFromFile(file, removeZeroPeak)
                : EmsSpectrum.LoadFromFile(file, removeZeroPeak);
            Console.WriteLine($"{spectrum.GetType().Name} {spectrum.Description}");
            Console.WriteLine(string.Format(Inv, "channels {0}", spectrum.ChannelCounts.Count));
            Console.WriteLine(string.Format(Inv, "energy per channel {0} keV", spectrum.EnergyPerChannelKeV));
            Console.WriteLine(string.Format(Inv, "zero peak channel offset {0}", spectrum.ZeroPeakChannelOffset));
            Console.WriteLine(string.Format(Inv, "zero peak energy offset {0} keV", spectrum.ZeroPeakEnergyOffsetKeV));
            Console.WriteLine(string.Format(Inv, "beam {0} keV", spectrum.BeamKeV));
            Console.WriteLine(string.Format(Inv, "live time {0} s, real time {1} s", spectrum.LiveTime, spectrum.RealTime));
            Console.WriteLine(string.Format(Inv, "total counts {0}", spectrum.TotalCounts));
            Console.WriteLine(string.Format(Inv, "Mn FWHM {0} keV", spectrum.MnFWHMKv));
            // Pairs each count with its channel index. On a tie the lowest channel wins, because
            // OrderByDescending is a stable sort. An empty channel list makes First throw.
            var peak = spectrum.ChannelCounts.Select((c, i) => new { c, i }).OrderByDescending(x => x.c).First();
            Console.WriteLine(string.Format(Inv, "highest channel {0} ({1} counts)", peak.i, peak.c));
            return 0;
        }

        [Verb("bse-calibrate", "STANDARDS.csv GREY...  BSE calibration curve from standards (name,formula,measured grey) and the calibrated grey levels")]
        static int BseCalibrate(string[] args)
        {
            if (args.Length == 0) { Console.WriteLine("usage: bse-calibrate STANDARDS.csv GREY..."); return 2; }
            var entries = new List<BseCalibrationEntry>();
            var parser = new ChemicalFormulaParser();
            // Skips blank lines and lines starting with '#'. Each remaining row is
            // name,formula,measured grey, and every cell is trimmed.
            foreach (var line in File.ReadAllLines(args[0]).Where(l => l.Trim().Length > 0 && !l.StartsWith("#")))
            {
                var cells = line.Split(',').Select(c => c.Trim()).ToArray();
                var weights = parser.ParseWeightPercentage(cells[1]).ToDictionary(kv => kv.Key.AtomicNumber, kv => kv.Value);
                // The calibrated grey is used twice below. It is scaled to percent for the
                // reference row (127.5 becomes 50) and rounded to a byte for the entry.
                var calibratedGrey = QSPeriodicTable.GetCalibratedBackscatter(weights);
                // The reference rows are immutable database rows (seeded by a migration from the same formulae); the host builds them here.
                var reference = BseCalibrationReference.CreateForUnitTestsAndDontUseDirectlyBecauseThisIsSupposedToBeImmutable(
                    cells[0], cells[1], parser.GetMeanAtomicNumberFromChemicalFormula(cells[1], false), calibratedGrey / 255.0 * 100.0);
                // The measured grey must parse as a byte from 0 to 255; any other value throws.
                var entry = BseCalibrationEntry.Create(byte.Parse(cells[2], Inv), (byte)Math.Round(calibratedGrey), reference);
                entries.Add(entry);
                Console.WriteLine(string.Format(Inv, "{0,-12} {1,-8} measured {2,6:0.00}%  calibrated {3,6:0.00}%", cells[0], cells[1], entry.MeasuredBsePercent, entry.CalibratedBsePercent));
            }
            // The curve is computed and applied even when this check fails; the check only decides
            // the exit code.
            var check = BseCalibrationCurveFactory.ValidateIfUserDefinitelyMeasuredIncorrectStandard(entries);
            Console.WriteLine("standards check: " + check);
            var curve = BseCalibrationCurveFactory.ComputeCalibrationCurve(entries);
            // Every argument after the file is a raw grey byte that is mapped through the curve.
            foreach (var grey in args.Skip(1))
                Console.WriteLine(string.Format(Inv, "grey {0} -> {1}", grey, curve.GetCalibratedBse8Bit(byte.Parse(grey, Inv))));
            return check == BseCalibrationCurveFactory.BseCalibrationValidationChecks.Success ? 0 : 1;
        }

        [Verb("bse-theoretical", "MATERIALS.csv [FORMULA...]  theoretical BSE curve from formulae and measured BSE (formula,measured)")]
        static int BseTheoretical(string[] args)
        {
            if (args.Length == 0) { Console.WriteLine("usage: bse-theoretical MATERIALS.csv [FORMULA...]"); return 2; }
            // Each row is formula,measured BSE. The formula is trimmed, and the measured value is
            // parsed as a double.
            var materials = File.ReadAllLines(args[0]).Where(l => l.Trim().Length > 0 && !l.StartsWith("#"))
                .Select(l => l.Split(',')).Select(c => new MeasuredMaterial(c[0].Trim(), D(c[1]))).ToList();
            var curve = TheoreticalBseCurveFactory.ComputeTheoreticalBseCurve(materials);
            // Prints the table's formulae first, then any extra formulae from the command line.
            // Each line shows the formula's standalone estimate and the value the fitted curve
            // expects.
            foreach (var formula in materials.Select(m => m.MaterialChemicalFormula).Concat(args.Skip(1)))
                Console.WriteLine(string.Format(Inv, "{0,-10} estimated {1,7:0.00}  expected measurement {2,7:0.00}",
                    formula, TheoreticalBseCurveFactory.GetEstimatedBseForMaterial(formula), curve.GetExpectedBseValueForMaterial(formula)));
            return 0;
        }

        [Verb("quad-transform", "FROM(8 numbers: TLx,TLy,TRx,TRy,BRx,BRy,BLx,BLy) TO(8 numbers) X,Y...  quad-to-quad transform of pixel coordinates")]
        static int QuadTransform(string[] args)
        {
            if (args.Length < 3) { Console.WriteLine("usage: quad-transform FROM TO X,Y..."); return 2; }
            // Parses eight comma-separated numbers in TL, TR, BR, BL order, each corner as x then
            // y.
            Func<string, QuadDouble> quad = s =>
            {
                var n = s.Split(',').Select(D).ToArray();
                return new QuadDouble
                {
                    TopLeft = new PointDouble { X = n[0], Y = n[1] },
                    TopRight = new PointDouble { X = n[2], Y = n[3] },
                    BottomRight = new PointDouble { X = n[4], Y = n[5] },
                    BottomLeft = new PointDouble { X = n[6], Y = n[7] }
                };
            };
            // Built once from the two quads and reused for every point that follows.
            var helper = new QuadToQuadTransformHelper(quad(args[0]), quad(args[1]));
            foreach (var point in args.Skip(2))
            {
                var xy = point.Split(',').Select(D).ToArray();
                var result = helper.GetRectStageCoordinateFromPixelCoordinate(new PointDouble { X = xy[0], Y = xy[1] });
                // Prints each input point next to its mapped point, rounded to at most six
                // decimals.
                Console.WriteLine(string.Format(Inv, "({0}, {1}) -> ({2:0.######}, {3:0.######})", xy[0], xy[1], result.X, result.Y));
            }
            return 0;
        }

        [Verb("pyramid-write", "DIR WIDTH HEIGHT X,Y,W,H=FRACTION...  write a grey-level image pyramid with the given rectangles")]
        static int PyramidWrite(string[] args)
        {
            if (args.Length < 3) { Console.WriteLine("usage: pyramid-write DIR WIDTH HEIGHT X,Y,W,H=FRACTION..."); return 2; }
            // Each update is X,Y,W,H=FRACTION, for example '0,0,100,50=0.5': a rectangle paired
            // with its fraction.
            var updates = args.Skip(3).Select(a =>
            {
                var parts = a.Split('=');
                var r = parts[0].Split(',').Select(s => int.Parse(s, Inv)).ToArray();
                return Tuple.Create((IImageRegion)new ImageRegion(new Rectangle(r[0], r[1], r[2], r[3])), D(parts[1]));
            }).ToList();
            // Creates the pyramid in DIR with the given overall size, applies all updates in one
            // call, and prints the summary before the pyramid is disposed.
            using (var pyramid = new GrayScalePyramid(args[0], new Size(int.Parse(args[1], Inv), int.Parse(args[2], Inv)), new PyramidImageCache()))
            {
                pyramid.Update(updates);
                PrintPyramidInfo(pyramid.PyramidInfo);
            }
            return 0;
        }

        [Verb("pyramid-read", "DIR [X,Y...]  the stored parameters of a pyramid, its tiles and the grey levels at points")]
        static int PyramidRead(string[] args)
        {
            if (args.Length < 1) { Console.WriteLine("usage: pyramid-read DIR [X,Y...]"); return 2; }
            // The parameters are read back from DIR alone; no image size is taken from the command
            // line.
            var info = new PyramidInfo(args[0], GrayScalePyramid.GetPyramidParameters(args[0]));
            PrintPyramidInfo(info);
            // The grey levels are read back the way a viewer of the host application reads a pyramid: through the imaging library.
            var p = info.PyramidParameters;
            // Tiles are looked up under DIR/data using the file-path template stored in the
            // parameters.
            var tiles = new GrayscaleTileImageProvider(Path.Combine(args[0], "data"), p.TileSize, p.FilePathTemplate, null, true);
            using (var imagePyramid = new ImagePyramid(p.TileSize, p.ImagePos, p.ImageSize, p.Step, tiles))
            {
                foreach (var point in args.Skip(1))
                {
                    var xy = point.Split(',').Select(s => int.Parse(s, Inv)).ToArray();
                    // Reads a 1 by 1 region at the point and prints its pixel index as the grey.
                    // The tile path shown is level 0, column x / tile width, row y / tile height;
                    // for example, (700, 300) with 256-pixel tiles is column 2, row 1.
                    using (var pixel = (Bitmap)imagePyramid.ReadImage(new Rectangle(xy[0], xy[1], 1, 1)))
                    using (var locked = LockedBitmap.CreateReadonly(pixel))
                        Console.WriteLine(string.Format(Inv, "({0}, {1}) grey {2} in {3}", xy[0], xy[1], locked.GetPixelIndex(0),
                            info.PathToTile(0, xy[0] / info.TileSize.Width, xy[1] / info.TileSize.Height)));
                }
            }
            return 0;
        }

        /// <summary>
        /// Prints the pyramid's size, tile size, step and level count, then the number of tile
        /// files found on disk for each level.
        /// </summary>
        private static void PrintPyramidInfo(IPyramidInfo info)
        {
            Console.WriteLine($"size {info.OverallSize.Width}x{info.OverallSize.Height}, tiles {info.TileSize.Width}x{info.TileSize.Height}, step {info.Step}, levels {info.Levels}");
            for (var level = 0; level < info.Levels; level++)
            {
                // Level n is reduced by step to the power n; with step 2, level 3 has scale 8.
                var scale = (int)Math.Pow(info.Step, level);
                // Ceiling division. A 1000-pixel width at scale 8 is 125 pixels, and with
                // 256-pixel tiles that needs (125 + 255) / 256 = 1 column.
                var columns = (info.OverallSize.Width / scale + info.TileSize.Width - 1) / info.TileSize.Width;
                var rows = (info.OverallSize.Height / scale + info.TileSize.Height - 1) / info.TileSize.Height;
                var written = 0;
                // At least one column and one row are checked, even when the scaled size rounds
                // down to zero tiles.
                for (var c = 0; c < Math.Max(1, columns); c++)
                    for (var r = 0; r < Math.Max(1, rows); r++)
                        if (File.Exists(info.PathToTile(level, c, r)))
                            written++;
                // The count is of tile files actually found, so a partly written level shows fewer
                // files than its grid holds.
                Console.WriteLine($"  level {level}: {written} tile file(s), e.g. {info.PathToTile(level, 0, 0)}");
            }
        }
    }
}
