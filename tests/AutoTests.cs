/*
 * Runs autofunctions on the simulated microscope by calling host commands through
 * WebTestUtils.Host, which returns an exit code and the printed text. Value then reads reported
 * numbers back out of that text. Some runs change shared instrument state, such as the STEM focus
 * or the stage Z, so the failing cases restore it in finally blocks. The Microscope collection
 * keeps these tests from running in parallel with other tests in the same collection. The
 * remaining cases call the autofunctions interface, the offline calibrations and the image-shift
 * measurement directly.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using Rendario.Applications.AutoFunctionsInterface.BusinessLogic;
using Rendario.Applications.AutoTools.BusinessLogic;
using Rendario.Applications.Common.CalibrationsAccess;
using Rendario.Applications.Common.CalibrationsAccess.Offline;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Functions.Autofunctions;
using Xunit;

namespace Tests
{
    /// <summary>Parts 008 and 015: autofunctions on the simulated microscope, offline calibrations.</summary>
    [Collection("Microscope")]
    public class AutoTests
    {
        /// <summary>
        /// Takes the last output line that starts with the label and a colon, drops the label and
        /// colon, and parses the first space-separated word with the invariant culture. For
        /// example, "defocus: 1.2e-7 m" with label "defocus" gives 1.2e-7. It throws if no line
        /// matches or if that word is not a number.
        /// </summary>
        static double Value(string output, string label)
        {
            // Last is used so that if the label is printed more than once, the final occurrence
            // wins.
            var line = output.Split('\n').Last(l => l.StartsWith(label + ":"));
            return double.Parse(line.Substring(label.Length + 1).Trim().Split(' ')[0], System.Globalization.CultureInfo.InvariantCulture);
        }

        // The starting values below once ended Succeeded a specimen period away (a periodic specimen); the
        // generic camera offers a 2048 x 2048 readout area.
        [Fact]
        public void TemAutoFocusSetsFocusAndReportsItsStates()
        {
            // Exit code 0 marks a finished run; a failed run gives 1, as the failing cases below
            // expect.
            var (code, output) = WebTestUtils.Host("auto-tem-focus", "3.1e-6", "BM-Generic");
            Assert.Equal(0, code);
            // Trim plus StartsWith requires ReadyForRunning to be the very first thing printed,
            // before Running and Succeeded.
            Assert.StartsWith("TemAutoFocus: ReadyForRunning", output.Trim());
            Assert.Contains("TemAutoFocus: Running", output);
            Assert.Contains("TemAutoFocus: Succeeded", output);
            // The final defocus must lie within ±2.5e-7 of zero.
            Assert.InRange(Value(output, "defocus"), -2.5e-7, 2.5e-7);
        }

        [Fact]
        public void TemAutoEucentricSetsTheHeight()
        {
            // Only the final state and the resulting stage height are checked; the height must end
            // within ±2.5e-7 of zero.
            var (code, output) = WebTestUtils.Host("auto-tem-eucentric", "1e-6", "15");
            Assert.Equal(0, code);
            Assert.Contains("TemAutoEucentricHeight: Succeeded", output);
            Assert.InRange(Value(output, "height (stage Z)"), -2.5e-7, 2.5e-7);
        }

        [Fact]
        public void StemAutoFocusSetsFocus()
        {
            var (code, output) = WebTestUtils.Host("auto-stem-focus", "6e-6", "precise");
            Assert.Equal(0, code);
            Assert.Contains("StemAutoFocus: Succeeded", output);
            // The STEM focus tolerance of ±5e-8 is five times narrower than the TEM focus check.
            Assert.InRange(Value(output, "STEM defocus"), -5e-8, 5e-8);
        }

        [Fact]
        public void StemAutoEucentricSetsTheHeight()
        {
            var (code, output) = WebTestUtils.Host("auto-stem-eucentric", "3e-6");
            Assert.Equal(0, code);
            Assert.Contains("StemAutoEucentricHeight: Succeeded", output);
            Assert.InRange(Value(output, "height (stage Z)"), -2.5e-7, 2.5e-7);
        }

        [Fact]
        public void AHeightFarFromEucentricConvergesAtASmallerTiltFirst()
        {
            // At 15 degrees this height moves the image beyond the field of view; it once ended Succeeded at 1.917e-5.
            var (code, output) = WebTestUtils.Host("auto-tem-eucentric", "1.86e-5", "15");
            Assert.Equal(0, code);
            // 1.88 is 15 / 8 = 1.875 printed to two decimals, which shows that a step at an eighth
            // of the tilt came first.
            Assert.Contains("Stage tilt 1.88 degrees", output);
            Assert.Contains("TemAutoEucentricHeight: Succeeded", output);
            Assert.InRange(Value(output, "height (stage Z)"), -2.5e-7, 2.5e-7);
        }

        [Fact]
        public void FeaturelessImagesAreNoMatch()
        {
            // 1.1 mm from focus the scan shows only a background a few counts high; it once matched itself at no shift.
            try
            {
                var (code, output) = WebTestUtils.Host("auto-stem-focus", "1.112e-3");
                // Exit code 1 marks the failed run; the failure reason is printed after the state
                // name.
                Assert.Equal(1, code);
                Assert.Contains("StemAutoFocus: Failed The images correlate too weakly", output);
                // The precision 12 rounds both sides to 12 decimal places, so the focus must be
                // unchanged from the starting 1.112e-3.
                Assert.Equal(1.112e-3, Value(output, "STEM defocus"), 12);
            }
            finally
            {
                // The failed run leaves the focus where it was; the other STEM tests image near focus.
                OmpFactory.Instrument.Column.Optics.Projection.StemFocus = 0;
            }
        }

        [Fact]
        public void AShiftAcrossTheTiltsDirectionIsNoMatch()
        {
            // Even at an eighth of the tilt this height moves the scan beyond its field of view; it once ended Succeeded
            // at 1.16e-4.
            try
            {
                var (code, output) = WebTestUtils.Host("auto-stem-eucentric", "1.09e-4", "15");
                Assert.Equal(1, code);
                Assert.Contains("deviates from the tilt's direction", output);
                // No autofunction state may report Succeeded anywhere in the output.
                Assert.DoesNotContain("Succeeded", output);
            }
            finally
            {
                // Returns the stage to Z 0, moving only the Z axis, so later eucentric runs start
                // from the same height.
                OmpFactory.Instrument.Column.Stage.Move(new Rendario.SharedObjects.StagePosition { Z = 0 }, StageAxisMask.Z, 1.0);
            }
        }

        [Fact]
        public void AHeightBeyondTheStageIsRefused()
        {
            var (code, output) = WebTestUtils.Host("auto-tem-eucentric", "4e-4");
            // The out-of-range start height is refused with exit code 1 and the message below.
            Assert.Equal(1, code);
            Assert.Contains("TemAutoEucentricHeight: Failed Stage position is out of range.", output);
        }

        [Fact]
        public void AbortEndsTheRunAborted()
        {
            var (code, output) = WebTestUtils.Host("auto-abort");
            // An aborted run still exits with 0; only the Aborted state and the Undefined state
            // afterwards tell it apart from a success.
            Assert.Equal(0, code);
            Assert.Contains("TemAutoEucentricHeight: Aborted", output);
            Assert.DoesNotContain("Succeeded", output);
            Assert.Contains("running afterwards: Undefined", output);
        }

        [Fact]
        public void OfflineCalibrationsGiveTheTablesValues()
        {
            var (code, output) = WebTestUtils.Host("offline-calibrations", "Default", "4");
            Assert.Equal(0, code);
            // Each magnification line shows its index, its nominal value and its calibrated value
            // in brackets.
            Assert.Contains("1: 100x (calibrated 110x)", output);
            Assert.Contains("nearest calibrated magnification to 3000: 4: 5000x", output);

            ICalibrationService calibrations = new OfflineCalibrations();
            var context = new MicroscopeImagingContext { CameraName = "Default", MagnificationIndex = 4, InstrumentMode = InstrumentMode.TEM, ProjectorMode = ProjectionMode.Imaging };
            // The expected value is 10e-6 / 4500, about 2.2222e-9 m. Precision 12 compares to
            // 1e-12 m, so only about three significant digits are checked here.
            Assert.Equal(10e-6 / 4500, calibrations.CameraCalibration.GetPhysicalPixelSize(context).Width, 12);
            // Orius has no entry at index 3 (nominal 1200), which only the default table holds.
            var orius = new MicroscopeImagingContext { CameraName = "Orius", MagnificationIndex = 3, InstrumentMode = InstrumentMode.TEM, ProjectorMode = ProjectionMode.Imaging };
            // A missing calibration shows as magnification 0 and IsCalibrated false; the default
            // table's value at that index is not used as a fallback.
            Assert.Equal(0, calibrations.CameraCalibration.GetCalibratedMagnification(orius));
            Assert.False(calibrations.BasicCalibration.IsCalibrated(orius));
        }

        [Fact]
        public void OfflineConversionsGiveTheFiguresCheckedByHand()
        {
            // Orius at index 4: 10e-6 * 2.05 / 5500 = 3.7273e-9 m per pixel, 7.4545e-9 m at binning 2. Pixel (100, 900)
            // lies (-412, 388) px from the centre: stage X 1e-5 - 412 * 7.4545e-9, Y 2e-5 - 388 * 7.4545e-9 (y flips).
            // Back to pixels the y displacement is scaled by cos(alpha 0.5): 512 + 388 * 0.87758 = 852.5. The angle
            // flips sign, gains 1 degree and is scaled by log10(5500): (-0.5 + 0.017453) * 3.74036 = -1.8049.
            var (code, output) = WebTestUtils.Host("offline-conversions", "Orius", "4", "stage=1e-5,2e-5,0.5", "pixel=100,900", "pixelsize=2e-9", "ht=200000");
            Assert.Equal(0, code);
            // The stage X and Y match the worked figures above: 1e-5 - 412 * 7.4545e-9 = 6.9287e-6
            // and 2e-5 - 388 * 7.4545e-9 = 1.7108e-5.
            Assert.Contains("pixel (100, 900) is at stage X 6.9287e-6 m, Y 1.7108e-5 m, alpha 0.5 rad", output);
            Assert.Contains("is at pixel (100, 852.5)", output);
            Assert.Contains("angle 0.5 rad in pixels is -1.8049 rad at the specimen", output);
            Assert.Contains("nearest magnification for pixel size 2E-09 m: 1: 1x (calibrated 1x), calibrated pixel size 2E-09 m", output);
            // The counts-to-electrons factor must come out as exactly 1 for this camera, binning
            // and voltage.
            Assert.Contains("counts to electrons (Orius, binning 2, 200000 V): 1", output);
        }

        [Fact]
        public void AFailedRunReportsTheReasonAndLeavesTheFocus()
        {
            // An unknown detector name makes the run fail with "No detectors", and the focus keeps
            // its starting 1e-6.
            var (code, output) = WebTestUtils.Host("auto-stem-focus", "1e-6", "rough", "NoSuchDetector");
            Assert.Equal(1, code);
            Assert.Contains("StemAutoFocus: Failed No detectors", output);
            Assert.Equal(1e-6, Value(output, "STEM defocus"), 12);
        }

        [Fact]
        public void ASecondAutofunctionCannotStartWhileOneRuns()
        {
            // The using block disposes the interface only after the abort has reached a final
            // state.
            using (var autofunctions = new AutofunctionsInterface())
            {
                var instrument = OmpFactory.Instrument;
                instrument.Mode = InstrumentMode.TEM;
                var done = new ManualResetEventSlim();
                // The handler ends the wait on Succeeded or on any state declared after it in
                // ExecutionState.
                autofunctions.ExecutionStateChanged += (s, e) => { if (e.ExecutionState >= ExecutionState.Succeeded) done.Set(); };
                var settings = new TemAcquisitionSettings { Camera = instrument.Acquisition.AvailableCameras.First().Name, Binning = 8, ExposureTime = 0.1, ReadOutArea = new Rectangle(0, 0, 4096, 4096) };
                // The eucentric run is started first and keeps running while the second start is
                // tried.
                autofunctions.StartTemAutoEucentric(settings, 0.2);
                // A second start while one run is active must throw InvalidOperationException and
                // not queue the second run.
                Assert.Throws<InvalidOperationException>(() => autofunctions.StartTemAutoFocus(settings));
                autofunctions.AbortRunningAutofunction();
                // Waiting up to one minute for a final state stops the next test from inheriting a
                // running autofunction.
                Assert.True(done.Wait(TimeSpan.FromMinutes(1)));
            }
        }

        [Fact]
        public void ShiftMeasurementFindsAKnownSubPixelShift()
        {
            // Seed 3 makes the spot positions the same on every run.
            var random = new Random(3);
            // Random.Next excludes its upper bound, so the 40 spot centres lie in 10..117, at
            // least 10 px inside each border of the 128 px image.
            var spots = Enumerable.Range(0, 40).Select(_ => new PointF(random.Next(10, 118), random.Next(10, 118))).ToList();
            // Each pixel sums a Gaussian exp(-r² / 8), which has sigma 2 px, for every spot. dx
            // and dy move every spot by that amount, so Render(7.5, -12.25) is Render(0, 0)
            // shifted by (7.5, -12.25).
            double[,] Render(double dx, double dy)
            {
                var image = new double[128, 128];
                for (int y = 0; y < 128; y++)
                    for (int x = 0; x < 128; x++)
                        image[y, x] = spots.Sum(p => Math.Exp(-(Math.Pow(x - p.X - dx, 2) + Math.Pow(y - p.Y - dy, 2)) / 8));
                return image;
            }

            var measurement = ImageShift.Measure(Render(0, 0), Render(7.5, -12.25), new MeasureShiftSettings());
            // The measured shift must be within ±0.2 px of the applied (7.5, -12.25).
            Assert.InRange(measurement.Shift.Width, 7.3, 7.7);
            Assert.InRange(measurement.Shift.Height, -12.45, -12.05);
            Assert.True(measurement.Quality > 0.3);
            // A 60 px shift is almost half the 128 px width; measuring it must throw and not
            // return a wrong match.
            Assert.Throws<InvalidOperationException>(() => ImageShift.Measure(Render(0, 0), Render(60, 0), new MeasureShiftSettings()));
        }

        [Fact]
        public void AVectorBetweenTwoPhysicalSystemsIsPassedThrough()
        {
            ICalibrationService calibrations = new OfflineCalibrations();
            var context = new MicroscopeImagingContext { CameraName = "Default", MagnificationIndex = 4, InstrumentMode = InstrumentMode.TEM, ProjectorMode = ProjectionMode.Imaging };

            // Converts between two physical coordinate systems with no second context (null); the
            // vector must come back unchanged.
            var vector = calibrations.BasicCalibration.ConvertVector(context, null, CoordinateSystem.Compustage, CoordinateSystem.Specimen, new SizeF(1e-6f, 2e-6f));

            Assert.Equal(new SizeF(1e-6f, 2e-6f), vector);
        }
    }
}
