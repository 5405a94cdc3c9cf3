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
        static (int Code, string Output) Host(params string[] args)
        {
            var previous = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                return (global::Host.Program.Main(args), output.ToString());
            }
            finally
            {
                Console.SetOut(previous);
            }
        }

        static double Value(string output, string label)
        {
            var line = output.Split('\n').Last(l => l.StartsWith(label + ":"));
            return double.Parse(line.Substring(label.Length + 1).Trim().Split(' ')[0], System.Globalization.CultureInfo.InvariantCulture);
        }

        [Fact]
        public void TemAutoFocusSetsFocusAndReportsItsStates()
        {
            var (code, output) = Host("auto-tem-focus", "1.5e-6");
            Assert.Equal(0, code);
            Assert.StartsWith("TemAutoFocus: ReadyForRunning", output.Trim());
            Assert.Contains("TemAutoFocus: Running", output);
            Assert.Contains("TemAutoFocus: Succeeded", output);
            Assert.InRange(Value(output, "defocus"), -1e-7, 1e-7);
        }

        [Fact]
        public void TemAutoEucentricSetsTheHeight()
        {
            var (code, output) = Host("auto-tem-eucentric", "2e-6");
            Assert.Equal(0, code);
            Assert.Contains("TemAutoEucentricHeight: Succeeded", output);
            Assert.InRange(Value(output, "height (stage Z)"), -2.5e-7, 2.5e-7);
        }

        [Fact]
        public void StemAutoFocusSetsFocus()
        {
            var (code, output) = Host("auto-stem-focus", "-1e-6", "precise");
            Assert.Equal(0, code);
            Assert.Contains("StemAutoFocus: Succeeded", output);
            Assert.InRange(Value(output, "STEM defocus"), -1e-7, 1e-7);
        }

        [Fact]
        public void StemAutoEucentricSetsTheHeight()
        {
            var (code, output) = Host("auto-stem-eucentric", "-2e-6");
            Assert.Equal(0, code);
            Assert.Contains("StemAutoEucentricHeight: Succeeded", output);
            Assert.InRange(Value(output, "height (stage Z)"), -2.5e-7, 2.5e-7);
        }

        [Fact]
        public void AbortEndsTheRunAborted()
        {
            var (code, output) = Host("auto-abort");
            Assert.Equal(0, code);
            Assert.Contains("TemAutoEucentricHeight: Aborted", output);
            Assert.DoesNotContain("Succeeded", output);
            Assert.Contains("running afterwards: Undefined", output);
        }

        [Fact]
        public void OfflineCalibrationsGiveTheTablesValues()
        {
            var (code, output) = Host("offline-calibrations", "Default", "4");
            Assert.Equal(0, code);
            Assert.Contains("1: 100x (calibrated 110x)", output);
            Assert.Contains("nearest calibrated magnification to 3000: 4: 5000x", output);

            ICalibrationService calibrations = new OfflineCalibrations();
            var context = new MicroscopeImagingContext { CameraName = "Default", MagnificationIndex = 4, InstrumentMode = InstrumentMode.TEM, ProjectorMode = ProjectionMode.Imaging };
            Assert.Equal(10e-6 / 4500, calibrations.CameraCalibration.GetPhysicalPixelSize(context).Width, 12);
            // Orius has no entry at index 3 (nominal 1200), which only the default table holds.
            var orius = new MicroscopeImagingContext { CameraName = "Orius", MagnificationIndex = 3, InstrumentMode = InstrumentMode.TEM, ProjectorMode = ProjectionMode.Imaging };
            Assert.Equal(0, calibrations.CameraCalibration.GetCalibratedMagnification(orius));
            Assert.False(calibrations.BasicCalibration.IsCalibrated(orius));
        }

        [Fact]
        public void AFailedRunReportsTheReasonAndLeavesTheFocus()
        {
            var (code, output) = Host("auto-stem-focus", "1e-6", "rough", "NoSuchDetector");
            Assert.Equal(1, code);
            Assert.Contains("StemAutoFocus: Failed No detectors", output);
            Assert.Equal(1e-6, Value(output, "STEM defocus"), 12);
        }

        [Fact]
        public void ASecondAutofunctionCannotStartWhileOneRuns()
        {
            using (var autofunctions = new AutofunctionsInterface())
            {
                var instrument = OmpFactory.Instrument;
                instrument.Mode = InstrumentMode.TEM;
                var done = new ManualResetEventSlim();
                autofunctions.ExecutionStateChanged += (s, e) => { if (e.ExecutionState >= ExecutionState.Succeeded) done.Set(); };
                var settings = new TemAcquisitionSettings { Camera = instrument.Acquisition.AvailableCameras.First().Name, Binning = 8, ExposureTime = 0.1, ReadOutArea = new Rectangle(0, 0, 4096, 4096) };
                autofunctions.StartTemAutoEucentric(settings, 0.2);
                Assert.Throws<InvalidOperationException>(() => autofunctions.StartTemAutoFocus(settings));
                autofunctions.AbortRunningAutofunction();
                Assert.True(done.Wait(TimeSpan.FromMinutes(1)));
            }
        }

        [Fact]
        public void ShiftMeasurementFindsAKnownSubPixelShift()
        {
            var random = new Random(3);
            var spots = Enumerable.Range(0, 40).Select(_ => new PointF(random.Next(10, 118), random.Next(10, 118))).ToList();
            double[,] Render(double dx, double dy)
            {
                var image = new double[128, 128];
                for (int y = 0; y < 128; y++)
                    for (int x = 0; x < 128; x++)
                        image[y, x] = spots.Sum(p => Math.Exp(-(Math.Pow(x - p.X - dx, 2) + Math.Pow(y - p.Y - dy, 2)) / 8));
                return image;
            }

            var measurement = ImageShift.Measure(Render(0, 0), Render(7.5, -12.25), new MeasureShiftSettings());
            Assert.InRange(measurement.Shift.Width, 7.3, 7.7);
            Assert.InRange(measurement.Shift.Height, -12.45, -12.05);
            Assert.True(measurement.Quality > 0.3);
            Assert.Throws<InvalidOperationException>(() => ImageShift.Measure(Render(0, 0), Render(60, 0), new MeasureShiftSettings()));
        }
    }
}
