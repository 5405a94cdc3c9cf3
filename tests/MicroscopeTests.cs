// Tests of part 026 (TemApp.OneOmp): the jobs of the host's tem-* verbs, run on the simulated microscope of stubs/Microscope.
using System;
using System.Linq;
using MicroscopeStub;
using Rendario.Applications.Common.Omp.Base;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.SharedObjects;
using TemApp.OneOmp;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Drives the instrument driver against the simulated microscope in two ways: directly through
    /// OneOmpFactory, and through the host's command-line verbs called in-process with
    /// Host.Program.Main. Each test first replaces the static SimulatedMicroscope.Current, so every
    /// class here shares that global state and sits in the same xUnit collection, which stops them
    /// running in parallel. WithInstrument pairs CreateOneOMP with DestroyOneOMP. Verb swaps
    /// Console.Out for a StringWriter so the printed report can be checked, and Figure pulls
    /// numbers out of that report. The offload class also uses a class fixture that runs a camera
    /// offload service for all its tests.
    /// </summary>
    [Collection("Microscope")]
    public class MicroscopeTests
    {
        /// <summary>A fresh simulated microscope, the instrument created on it as the host does, destroyed after the job.</summary>
        private static void WithInstrument(Action<IInstrument> job, Action<SimulatedMicroscope> setUp = null)
        {
            // A new simulation per job keeps stage positions, modes and autoloader state from
            // leaking between tests. It is set before CreateOneOMP, because creation is built on
            // it, as the refused 6.0 server shows.
            SimulatedMicroscope.Current = new SimulatedMicroscope();
            // setUp runs before the instrument is created, so any change it makes to the
            // simulation is in place when creation reads it.
            setUp?.Invoke(SimulatedMicroscope.Current);
            // Until it is destroyed, the factory also holds this instrument in
            // OneOmpFactory.Instrument, as CreatesTheInstrumentAndDestroysIt checks.
            var instrument = OneOmpFactory.CreateOneOMP(new OmpConfigurationBase());
            try
            {
                job(instrument);
            }
            finally
            {
                // Destroying in finally clears the factory's instrument even when an assertion
                // inside the job throws, so a failed test leaves nothing open for the next one.
                OneOmpFactory.DestroyOneOMP();
            }
        }

        /// <summary>
        /// Sums every pixel read with GetValue over the descriptor's width and height, then divides
        /// by the pixel count. For a 512 x 512 scan the sum is divided by 262144.
        /// </summary>
        private static double Mean(Rendario.Imaging.RawImage image)
        {
            double sum = 0;
            for (var y = 0; y < image.Descriptor.Height; y++)
                for (var x = 0; x < image.Descriptor.Width; x++)
                    sum += image.GetValue(x, y);
            // The cast makes the width-height product a double, so it cannot overflow int. An
            // image with zero width or height gives 0/0, which is NaN.
            return sum / (image.Descriptor.Width * (double)image.Descriptor.Height);
        }

        /// <summary>Runs a verb on a fresh simulated microscope; its exit code and what it printed.</summary>
        internal static (int Code, string Output) Verb(params string[] args)
        {
            // Each call starts from a fresh simulation, so a cartridge loaded or a stage moved by
            // an earlier Verb call does not carry over to the next.
            SimulatedMicroscope.Current = new SimulatedMicroscope();
            // The current writer is kept so it can be put back. Until then, everything written to
            // Console.Out lands in the StringWriter.
            var console = Console.Out;
            var output = new System.IO.StringWriter();
            Console.SetOut(output);
            try
            {
                // Main's return value is the exit code: 0 when the job succeeds, 1 when it is
                // refused, as the tests expect. The output is read after Main returns, so it holds
                // every line printed.
                return (Host.Program.Main(args), output.ToString());
            }
            finally
            {
                // Restoring in finally keeps later output going to the real console even when Main
                // throws.
                Console.SetOut(console);
            }
        }

        /// <summary>The number after "name" (and an optional "=" or ":") in the output.</summary>
        internal static double Figure(string output, string name)
            => double.Parse(System.Text.RegularExpressions.Regex.Match(output, System.Text.RegularExpressions.Regex.Escape(name) + @"[=:]? ?(-?[0-9.E+-]+)").Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// The simulated server reports version 7.2. The factory's Instrument property holds the
        /// created instrument only while the job runs.
        /// </summary>
        [Fact]
        public void CreatesTheInstrumentAndDestroysIt()
        {
            WithInstrument(instrument =>
            {
                Assert.Equal(new Version(7, 2, 0, 0), instrument.Configuration.TemServerVersion);
                Assert.Same(instrument, OneOmpFactory.Instrument);
                Assert.Contains(instrument.Detectors.Cameras, c => c.Name == "BM-Ceta");
            });
            // This is checked after WithInstrument returns, so it shows that DestroyOneOMP in its
            // finally block cleared the factory's reference.
            Assert.Null(OneOmpFactory.Instrument);
        }

        /// <summary>
        /// WithInstrument is not used, because creation must fail and there is nothing to destroy.
        /// The error names the 6.15 minimum, and no instrument is left registered.
        /// </summary>
        [Fact]
        public void RefusesAServerOlderThan615()
        {
            SimulatedMicroscope.Current = new SimulatedMicroscope { ServerVersion = "6.0" };
            var e = Assert.Throws<NotSupportedException>(() => OneOmpFactory.CreateOneOMP(new OmpConfigurationBase()));
            Assert.Contains("6.15", e.Message);
            Assert.Null(OneOmpFactory.Instrument);
        }

        /// <summary>
        /// Each value is read back after every setter has run, so a setter overwriting another part
        /// would show. The mode set on the instrument is also read back through Column.Mode.
        /// </summary>
        [Fact]
        public void SetsAndReadsColumnAndOptics()
        {
            WithInstrument(instrument =>
            {
                var optics = instrument.Column.Optics;
                instrument.Mode = InstrumentMode.STEM;
                optics.Projection.Focus = 1e-6;
                optics.Illumination.SpotSizeIndex = 5;
                optics.Illumination.BeamShift = new System.Drawing.SizeF(1e-7f, 2e-7f);
                instrument.Column.Source.HighVoltage = 200000;

                Assert.Equal(InstrumentMode.STEM, instrument.Mode);
                Assert.Equal(InstrumentMode.STEM, instrument.Column.Mode.InstrumentMode);
                // The third argument is xUnit's decimal precision for doubles. Below 6 places,
                // both 1e-6 and a wrong 0 would round to 0 and pass.
                Assert.Equal(1e-6, optics.Projection.Focus, 12);
                Assert.Equal(5u, optics.Illumination.SpotSizeIndex);
                // Only the second component of the shift, 2e-7, is compared, to 9 places.
                Assert.Equal(2e-7f, optics.Illumination.BeamShift.Height, 9);
                Assert.Equal(200000, instrument.Column.Source.HighVoltage);
            });
        }

        [Fact]
        public void MovesTheStageWithinItsLimitsOnly()
        {
            WithInstrument(instrument =>
            {
                var stage = instrument.Column.Stage;
                var limits = stage.GetAxesLimits(StageAxisMask.X);
                // The simulated holder's lower X limit is -1e-3, so the 1-unit move below is far
                // outside it.
                Assert.Equal(-1e-3, limits.Minimum, 9);

                // StagePosition's arguments run X, Y, Z, A, B, as the reads of X, Y and A show.
                // The mask XY | A applies three of them.
                stage.Move(new StagePosition(1e-4, 2e-4, 0, 0.1, 0), false, StageAxisMask.XY | StageAxisMask.A);
                Assert.Equal(1e-4, stage.Position.X, 9);
                Assert.Equal(2e-4, stage.Position.Y, 9);
                Assert.Equal(0.1, stage.Position.A, 9);

                // Only the axes in the mask move.
                stage.Move(new StagePosition(5e-4, 5e-4, 0, 0, 0), false, StageAxisMask.Y);
                Assert.Equal(1e-4, stage.Position.X, 9);
                Assert.Equal(5e-4, stage.Position.Y, 9);

                // A refused move throws StageException and leaves X at the 1e-4 set earlier, so a
                // failed move does not half-apply.
                Assert.Throws<StageException>(() => stage.Move(new StagePosition(1, 0, 0, 0, 0), false, StageAxisMask.X));
                Assert.Equal(1e-4, stage.Position.X, 9);
                // The single tilt holder has no beta axis.
                Assert.Throws<StageException>(() => stage.GetAxesLimits(StageAxisMask.B));
            });
        }

        /// <summary>
        /// The piezo is enabled first. StartGotoAbs then starts the move and WaitMoveCompleted,
        /// with a timeout of 10, blocks until it ends, so the position is read only after the move.
        /// </summary>
        [Fact]
        public void MovesThePiezoStage()
        {
            WithInstrument(instrument =>
            {
                var piezo = instrument.Column.Stage.PiezoStage;
                piezo.Enable();
                piezo.StartGotoAbs(StageAxisMask.XYZ, new StagePosition(1e-6, -1e-6, 0), piezo.JogVelocity);
                piezo.WaitMoveCompleted(StageAxisMask.XYZ, 10);
                Assert.Equal(1e-6, piezo.Position.X, 12);
                Assert.Equal(-1e-6, piezo.Position.Y, 12);
            });
        }

        /// <summary>
        /// The three cameras get different readout areas, including non-square ones. Each image
        /// must take exactly the readout area's width and height.
        /// </summary>
        [Fact]
        public void AcquiresCameraImagesOfTheAskedSize()
        {
            WithInstrument(instrument =>
            {
                foreach (var (name, width, height) in new[] { ("BM-Falcon", 300, 200), ("BM-Generic", 512, 256), ("BM-Ceta", 1024, 1024) })
                {
                    var camera = instrument.Detectors.Cameras.Single(c => c.Name == name);
                    var acqParams = camera.GetDefaultAcqParams();
                    acqParams.Readout.Area = new System.Drawing.Rectangle(0, 0, width, height);
                    acqParams.Exposure.ExposureTime = 0.5;
                    var image = camera.AcquireImage(acqParams).RawImage;
                    Assert.Equal(width, image.Descriptor.Width);
                    Assert.Equal(height, image.Descriptor.Height);
                }
            });
        }

        /// <summary>
        /// The simulated specimen moves with the stage and blurs with defocus. A 50 nm X shift
        /// changes pixel (10,10), and a -20 µm defocus lowers the brightest pixel.
        /// </summary>
        [Fact]
        public void CameraImagesFollowStageAndDefocus()
        {
            WithInstrument(instrument =>
            {
                var camera = instrument.Detectors.Cameras.Single(c => c.Name == "BM-Generic");
                var acqParams = camera.GetDefaultAcqParams();
                acqParams.Readout.Area = new System.Drawing.Rectangle(0, 0, 128, 128);
                // Each call acquires a new image, so every pixel read reflects the stage and
                // optics at that moment.
                double Pixel(int x, int y) => camera.AcquireImage(acqParams).RawImage.GetValue(x, y);
                var before = Pixel(10, 10);

                instrument.Column.Stage.Move(new StagePosition(50e-9, 0, 0, 0, 0), false, StageAxisMask.X);
                Assert.NotEqual(before, Pixel(10, 10));

                // Max scans all 128 x 128 pixels of a fresh acquisition, starting from 0, so it
                // relies on pixel values not being negative.
                double Max() { var i = camera.AcquireImage(acqParams).RawImage; double m = 0; for (var y = 0; y < 128; y++) for (var x = 0; x < 128; x++) m = Math.Max(m, i.GetValue(x, y)); return m; }
                var sharp = Max();
                instrument.Column.Optics.Projection.DeFocus = -20e-6;
                Assert.True(Max() < sharp, "defocus blurs the particles");
            });
        }

        /// <summary>
        /// A Quarter raster gives 512 x 512 pixels. A mean above zero shows the scan produced
        /// signal rather than a blank frame.
        /// </summary>
        [Fact]
        public void AcquiresAStemImageByScanning()
        {
            WithInstrument(instrument =>
            {
                instrument.Mode = InstrumentMode.STEM;
                var detector = instrument.Detectors.StemDetectors.Single(d => d.Name == "HAADF");
                var image = instrument.Acquisition.AcquireImage(detector, new RasterScanParams { Size = RasterScanImageSize.Quarter, DwellTime = 1e-6 });
                Assert.Equal(512, image.Descriptor.Width);
                Assert.Equal(512, image.Descriptor.Height);
                Assert.True(Mean(image) > 0);
            });
        }

        /// <summary>
        /// The inventory is indexed by slot, and slot 1 starts Present. Loading records slot 1 as
        /// the stage cartridge's origin and marks the slot Absent; unloading marks it Present
        /// again.
        /// </summary>
        [Fact]
        public void LoadsAndUnloadsCartridges()
        {
            WithInstrument(instrument =>
            {
                var autoloader = instrument.AutoLoader;
                Assert.True(autoloader.IsAvailable);
                autoloader.Initialize();
                Assert.Equal(AutoloaderState.ReadyForOperation, autoloader.State);
                Assert.Equal(AutoloaderCassetteSlotState.Present, autoloader.GetCassetteInventory()[1]);

                autoloader.LoadCartridge(1);
                Assert.Equal(1, autoloader.StageCartridgeOriginSlot);
                Assert.Equal(AutoloaderCassetteSlotState.Absent, autoloader.GetSlotState(1));

                autoloader.UnloadCartridge();
                Assert.Equal(AutoloaderCassetteSlotState.Present, autoloader.GetSlotState(1));

                // After the unload, LoadCartridge throws AutoloaderException for both slot 5 and
                // slot 12.
                Assert.Throws<AutoloaderException>(() => autoloader.LoadCartridge(5));
                Assert.Throws<AutoloaderException>(() => autoloader.LoadCartridge(12));
            });
        }

        /// <summary>
        /// Only the single column dewar is present. The column level reads 75, while asking for the
        /// primary camera's level throws TemperatureControlException instead of returning a value.
        /// </summary>
        [Fact]
        public void ReadsTheTemperatureControl()
        {
            WithInstrument(instrument =>
            {
                var temperature = instrument.TemperatureControl;
                Assert.True(temperature.IsAvailable);
                Assert.True(temperature.IsDewarPresent(DewarId.Column_Single));
                Assert.False(temperature.IsDewarPresent(DewarId.Camera_Primary));
                Assert.Equal(75, temperature.GetRefrigerantLevel(RefrigerantLevels.Level_Column));
                Assert.Throws<TemperatureControlException>(() => temperature.GetRefrigerantLevel(RefrigerantLevels.Level_Camera_Primary));
            });
        }

        /// <summary>
        /// The simulation reports neither the service dongle nor the factory dongle as present.
        /// </summary>
        [Fact]
        public void RefusesTheServiceModeLicence()
        {
            WithInstrument(instrument =>
            {
                Assert.False(instrument.Dongle.IsServiceDonglePresent());
                Assert.False(instrument.Dongle.IsFactoryDonglePresent());
            });
        }

        /// <summary>
        /// Main is called directly, so output is not captured and only exit codes are checked. One
        /// simulation set up here serves every call except the tem-autoloader one made through
        /// Verb, which installs its own fresh simulation that the last two calls then use.
        /// </summary>
        [Fact]
        public void VerbsRunTheJobs()
        {
            SimulatedMicroscope.Current = new SimulatedMicroscope();
            Assert.Equal(0, Host.Program.Main(new[] { "tem-create" }));
            Assert.Equal(0, Host.Program.Main(new[] { "tem-stage", "1e-5", "0", "0", "0", "0", "X" }));
            // A 1 m X move is outside the stage limits. The verb returns 1 rather than letting the
            // StageException escape Main.
            Assert.Equal(1, Host.Program.Main(new[] { "tem-stage", "1", "0", "0", "0", "0", "X" }));
            Assert.Equal(0, Host.Program.Main(new[] { "tem-camera", "BM-Falcon", "64", "64" }));
            // The arguments load the cartridge from slot 0 and then unload it, all in one run that
            // exits with 0.
            Assert.Equal(0, Host.Program.Main(new[] { "tem-autoloader", "load", "0", "unload" }));
            Assert.Contains("on stage: cartridge from slot 0", Verb("tem-autoloader", "load", "0").Output);
            Assert.Equal(1, Host.Program.Main(new[] { "tem-licence" }));
            // Given 6.0 as the server version, tem-create is refused as in
            // RefusesAServerOlderThan615 and returns 1.
            Assert.Equal(1, Host.Program.Main(new[] { "tem-create", "6.0" }));
        }

        /// <summary>
        /// Runs host.exe under mono as a child process, because whether the process exits can only
        /// be seen from outside it.
        /// </summary>
        [Fact]
        public void VerbLeavingTheInstrumentOpenEndsWithItsOutput()
        {
            // offline-calibrations creates the instrument and leaves it open; its process (host.exe as run.sh starts it) ends with its last line.
            using (var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mono",
                $"\"{System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "host.exe")}\" offline-calibrations Default 4")
                { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                // Reads lines until one starts with "beam radius: ". If the output ends first,
                // line is null and the assertion below fails.
                string line;
                while ((line = process.StandardOutput.ReadLine()) != null && !line.StartsWith("beam radius: "))
                {
                }

                // The text must match exactly, including the E notation of the radius.
                Assert.Equal("beam radius: 1E-06", line);
                // WaitForExit gives the process 10 seconds after that line to end; if it is still
                // running, the test fails.
                Assert.True(process.WaitForExit(10000), "the process outlived its output");
            }
        }

        /// <summary>
        /// Every state raised during the attempt is recorded. Whatever exception ends the
        /// acquisition, the last state reported must be NotAcquiring.
        /// </summary>
        [Fact]
        public void AFailedCameraAcquisitionLeavesTheAcquiringState()
        {
            WithInstrument(instrument =>
            {
                var camera = instrument.Detectors.Cameras.Single(c => c.Name == "BM-Generic");
                var states = new System.Collections.Generic.List<CameraAcquisitionState>();
                // The camera is retracted as the acquisition starts, so the exposure fails.
                camera.AcquisitionStateChanged += (sender, e) =>
                {
                    states.Add(e.Data);
                    // The handler runs on every state change, but Retract is called only on the
                    // change to Acquiring.
                    if (e.Data == CameraAcquisitionState.Acquiring) camera.Retract();
                };
                Assert.ThrowsAny<Exception>(() => camera.AcquireImage(camera.GetDefaultAcqParams()));
                Assert.Equal(CameraAcquisitionState.NotAcquiring, states.Last());
            });
        }

        /// <summary>
        /// While continuous imaging runs, single acquisitions and synchronized imaging throw
        /// AcquisitionException. Only after DeactivateAcquisition does an acquisition succeed,
        /// shown by its 512-pixel width.
        /// </summary>
        [Fact]
        public void AcquisitionsRefusedDuringContinuousImagingLeaveTheScanCurrent()
        {
            WithInstrument(instrument =>
            {
                instrument.Mode = InstrumentMode.STEM;
                var detector = instrument.Detectors.StemDetectors.Single(d => d.Name == "HAADF");
                var scanParams = new RasterScanParams { Size = RasterScanImageSize.Quarter, DwellTime = 1e-6 };
                instrument.Acquisition.ActivateContinuousImaging(detector, scanParams, 1);
                // The continuous scan still runs after each refusal: the next one is refused as well, until it is deactivated.
                Assert.Throws<AcquisitionException>(() => instrument.Acquisition.AcquireImage(detector, scanParams));
                Assert.Throws<AcquisitionException>(() => instrument.Acquisition.ActivateSynchronizedImaging(new[] { detector }, scanParams));
                Assert.Throws<AcquisitionException>(() => instrument.Acquisition.AcquireImage(detector, scanParams));
                instrument.Acquisition.DeactivateAcquisition();
                Assert.Equal(512, instrument.Acquisition.AcquireImage(detector, scanParams).Descriptor.Width);
            });
        }
    }

    /// <summary>The verbs of the vacuum, dewars, stage, cameras, STEM segments and column parts (their figures and refusals).</summary>
    [Collection("Microscope")]
    public class MicroscopeSubsystemTests
    {
        /// <summary>
        /// Both helpers forward to MicroscopeTests, so every verb here starts from a fresh
        /// simulated microscope.
        /// </summary>
        private static (int Code, string Output) Verb(params string[] args) => MicroscopeTests.Verb(args);
        private static double Figure(string output, string name) => MicroscopeTests.Figure(output, name);

        /// <summary>
        /// Closing the column valves while cycling the column leaves P4 at 1e-3 and the autoloader
        /// gauge PAL at 5e-2. Cycling the autoloader alone brings PAL to 1e-3. A refill reports the
        /// column dewar at 100 and no dewar still filling.
        /// </summary>
        [Fact]
        public void VacuumDewarsAndAutoloaderBufferCycle()
        {
            var vacuum = Verb("tem-vacuum", "valves=closed", "cycle=column");
            Assert.Equal(0, vacuum.Code);
            Assert.Contains("vacuum: On  column valves: Close", vacuum.Output);
            // Figure matches the label followed by an optional "=" or ":" and a space. If the
            // label is missing, the captured text is empty and double.Parse throws
            // FormatException, so renamed report text fails the test.
            Assert.Equal(1e-3, Figure(vacuum.Output, "gauge P4: On,"));
            Assert.Equal(5e-2, Figure(vacuum.Output, "gauge PAL: On,"));
            // A separate Verb call starts from a fresh simulation, so this PAL value comes from
            // the autoloader cycle alone.
            Assert.Equal(1e-3, Figure(Verb("tem-vacuum", "cycle=autoloader").Output, "gauge PAL: On,"));

            var refill = Verb("tem-temperature", "--refill");
            Assert.Contains("refilled: dewars busy filling: False", refill.Output);
            Assert.Equal(100, Figure(refill.Output, "level Level_Column"));
        }

        [Fact]
        public void StageSelectsHolderJogsWobblesAndPiezoResetsAndJogs()
        {
            // jog=X:0.5:0.2 runs X at half speed for 0.2 s. 10 µm/s × 0.5 × 0.2 s is 1 µm, and the
            // range 0.9 to 3 µm allows for timing.
            var stage = Verb("tem-stage", "holder=Double Tilt", "jog=X:0.5:0.2", "wobbler=0.1:1");
            Assert.Contains("holder: Double Tilt", stage.Output);
            Assert.InRange(Figure(stage.Output, "position: x"), 0.9e-6, 3e-6); // half the 10 um/s jog speed for 0.2 s
            // The wobbler report gives alpha's range. Its low end must lie between -0.1 and -0.09.
            Assert.InRange(Figure(stage.Output, "wobbler: alpha"), -0.1, -0.09);
            // Searching only after "wobbler" makes ".. " find the high end of that range, which
            // must lie between 0.09 and 0.1.
            Assert.InRange(Figure(stage.Output.Substring(stage.Output.IndexOf("wobbler")), ".. "), 0.09, 0.1);
            // After the wobbler, the position report's a= reads 0.
            Assert.Equal(0, Figure(stage.Output, " a="));

            // The reset puts the piezo's x at 1e-6. The jog then moves it on, and x must end
            // between 1.45e-6 and 2e-6.
            var piezo = Verb("tem-stage", "--piezo", "reset=1e-6,0,0", "jog=1e-6,0,0:0.5");
            Assert.Equal(1e-6, Figure(piezo.Output, "piezo reset to: x"));
            Assert.InRange(Figure(piezo.Output, "piezo position: x"), 1.45e-6, 2e-6);

            // "Cartridge" is not a selectable holder. The verb prints the exception type and
            // message and exits with 1.
            var refused = Verb("tem-stage", "holder=Cartridge");
            Assert.Equal(1, refused.Code);
            Assert.Contains("StageException: Specimen holder is not in the list of selectable holders.", refused.Output);
        }

        [Fact]
        public void CamerasAcquireLiveFractionatedCountingAndPreview()
        {
            // A unique folder under the temp path keeps stored fractions from clashing with other
            // runs. It is deleted recursively at the end.
            var store = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "microscope-tests-" + Guid.NewGuid().ToString("N"));
            // The camera list must match this exact order.
            Assert.Contains("cameras: BM-Ceta, BM-Falcon, BM-Generic, BM-BioQuantum, Flucam, BM-CetaF, BM-Falcon4", Verb("tem-create").Output);
            Assert.Contains("image from Flucam (CAMERA): 128 x 128", Verb("tem-camera", "Flucam", "128", "128", "0.1").Output);
            Assert.Contains("image from BM-Generic live, first frame: 64 x 64", Verb("tem-camera", "BM-Generic", "64", "64", "--live").Output);
            Assert.Contains("counting: linear mode supported", Verb("tem-camera", "BM-Falcon", "64", "64", "--counting").Output);

            // fractions=4 gives a set of 4 images. The integrated image's mean divided by 4 must
            // equal the first image's mean exactly (tolerance 0), and each fraction is stored as
            // its own file.
            var gatan = Verb("tem-camera", "BM-BioQuantum", "64", "64", "0.1", "fractions=4", "store=" + store + "/k2");
            Assert.Contains("image set: 4 images", gatan.Output);
            Assert.Equal(Figure(gatan.Output, "(CAMERA): 64 x 64, 16 bits, mean") / 4, Figure(gatan.Output, "first image: 64 x 64, 16 bits, mean"), 0);
            Assert.Contains("fractions stored: 4 file(s)", gatan.Output);
            // With 3 fractions, the Falcon stores them all in 1 file.
            Assert.Contains("fractions stored: 1 file(s)", Verb("tem-camera", "BM-Falcon", "64", "64", "0.1", "fractions=3", "store=" + store + "/falcon").Output);

            // Ceta-F through camera capabilities: an eighth of the sensor side binned 8, fractions previewed one by one.
            var cetaF = Verb("tem-camera", "BM-CetaF", "0", "0", "0.1", "2", "fractions=4", "store=" + store + "/cetaf", "--preview");
            Assert.Contains("image from BM-CetaF (CAMERA): 2048 x 2048", cetaF.Output);
            Assert.Contains("image set: 4 images", cetaF.Output);
            // Same rule as the BioQuantum: the integrated mean over 4 equals the first preview
            // image's mean.
            Assert.Equal(Figure(cetaF.Output, "(CAMERA): 2048 x 2048, 16 bits, mean") / 4, Figure(cetaF.Output, "first image: 2048 x 2048, 16 bits, mean"), 0);
            // Stored size: 4 × (16 + 2048 × 2048 × 2) = 4 × 8388624 = 33554496 bytes, all in a
            // single file.
            Assert.Contains($"fractions stored: 1 file(s) in {store}/cetaf, {4 * (16 + 2048 * 2048 * 2)} bytes", cetaF.Output);

            // The Falcon refuses live acquisition with NotSupportedException and exit code 1.
            // Preview fails with AcquisitionException.
            var refused = Verb("tem-camera", "BM-Falcon", "64", "64", "--live");
            Assert.Equal(1, refused.Code);
            Assert.Contains("NotSupportedException: ContinuousAcquisition is not supported for BM-Falcon", refused.Output);
            Assert.Contains("AcquisitionException: Error while acquiring Preview set.", Verb("tem-camera", "BM-Falcon", "64", "64", "--preview").Output);
            System.IO.Directory.Delete(store, true);
        }

        [Fact]
        public void SegmentedStemDetectorGivesOneImagePerSegment()
        {
            // gain=A:2 sets segment A's gain and leaves B at 1. segments=A,B acquires one image
            // per segment, named DF4-A and DF4-B.
            var stem = Verb("tem-stem", "DF4", "quarter", "1e-6", "gain=A:2", "segments=A,B");
            Assert.Contains("segments: A (gain 2, offset 0), B (gain 1, offset 0)", stem.Output);
            // Segment A's mean must be exactly twice segment B's, matching their gains of 2 and 1.
            Assert.Equal(2 * Figure(stem.Output, "image from DF4-B: 512 x 512, 16 bits, mean"), Figure(stem.Output, "image from DF4-A: 512 x 512, 16 bits, mean"), 0);
        }

        [Fact]
        public void PillarPartsAreSetAndReadBack()
        {
            // Each key=value sets one part of the energy filter, and the report reads the values
            // back.
            var filter = Verb("tem-pillar", "energy-filter", "mode=Imaging", "slit=in", "width=20", "shift=5", "drift=12", "aperture=5 mm");
            Assert.Contains("energy filter Selectris X (SelectrisX): IsAvailable, mode Imaging", filter.Output);
            Assert.Contains("slit: inserted, width 20 eV", filter.Output);
            Assert.Contains("drift tube: 12 V", filter.Output);
            // The report gives the chosen aperture, then the available ones. "10 mm" is not among
            // them, so it is refused with EnergyFilterException.
            Assert.Contains("aperture: 5 mm of 2.5 mm, 5 mm", filter.Output);
            Assert.Contains("EnergyFilterException: Invalid aperture name '10 mm'.", Verb("tem-pillar", "energy-filter", "aperture=10 mm").Output);

            Assert.Contains("monochromator: Off", Verb("tem-pillar", "monochromator").Output);
            // Numbers are echoed in the report's own format, so 1e-6 comes back as 1E-06.
            Assert.Contains("3-fold 1E-06,2E-06, coma 3,4", Verb("tem-pillar", "probe-corrector", "3fold=1e-6,2e-6", "coma=3,4").Output);
            Assert.Contains("correction collection: 1,2; 3,4", Verb("tem-pillar", "distortion", "collection=1,2;3,4").Output);
            Assert.Contains("image shift 1E-06,2E-06, diffraction shift 0.003,0.004", Verb("tem-pillar", "projection", "image=1e-6,2e-6", "diffraction=3e-3,4e-3").Output);
            var beam = Verb("tem-pillar", "beam", "ac-tilt=0.1,0.2", "dc-shift=1e-6,0").Output;
            Assert.Contains("beam AC deflector: tilt 0.1,0.2", beam);
            Assert.Contains("shift 1E-06,0", beam);
            // With the screen lowered, the measured current is 1E-09 A. With it raised, the
            // current reads 0 A.
            Assert.Contains("measured screen current: 1E-09 A", Verb("tem-pillar", "screen", "position=lowered", "measure=1").Output);
            Assert.Contains("measured screen current: 0 A", Verb("tem-pillar", "screen", "position=raised", "measure=1").Output);
            Assert.Contains("state: On", Verb("tem-pillar", "ivis").Output);
            Assert.Contains("CMOS protector: Open", Verb("tem-pillar", "cmos").Output);

            // The Super-X context's values set and read back through the driver; the task's spectrum acquired into it.
            var edx = Verb("tem-pillar", "edx", "insert=1", "enable=1", "bins=1024", "dispersion=5", "shaping=2e-6", "task=1").Output;
            // Inserting and enabling the detector come before the task, so the task can acquire.
            Assert.Contains("EDX (Simulated SDD, EnergyDispersive): Inserted, enabled", edx);
            // The offset of -100 eV is reported although no argument sets it.
            Assert.Contains("context: 1024 bins, dispersion 5 eV/channel, shaping time 2E-06 s, offset -100 eV", edx);
            // With these settings, the task's spectrum has 1024 channels and 15992 counts, with
            // its highest channel at 1487.5 eV.
            Assert.Contains("EDX task: spectrum of 1024 channels, 15992 counts, highest at 1487.5 eV", edx);
            // In a fresh simulation, EDX is neither inserted nor enabled, so task=1 on its own is
            // refused with InvalidOperationException.
            Assert.Contains("InvalidOperationException: EDX is not inserted and enabled.", Verb("tem-pillar", "edx", "task=1").Output);

            // start=1 adds the named publisher to monitoring. Setting a parameter for it is
            // refused because the registry defines none.
            Assert.Contains("monitored publishers: MicroscopeTests", Verb("tem-pillar", "health", "MicroscopeTests", "start=1").Output);
            Assert.Contains("HealthMonitoringException: Publisher 'MicroscopeTests' does not have any parameters defined in the registry.",
                Verb("tem-pillar", "health", "MicroscopeTests", "Temperature=3.5").Output);
        }
    }

    /// <summary>The driver's offload path: dose fractions registered and offloaded through the camera offload service stand-in.</summary>
    [Collection("Microscope")]
    public class MicroscopeOffloadTests : IClassFixture<CameraOffloadServerFixture>
    {
        /// <summary>
        /// xUnit creates one fixture for the whole class. It gives the running offload service's
        /// port and its storage folder.
        /// </summary>
        private readonly CameraOffloadServerFixture server;

        /// <summary>
        /// xUnit passes in the shared fixture instance.
        /// </summary>
        public MicroscopeOffloadTests(CameraOffloadServerFixture server)
        {
            this.server = server;
        }

        /// <summary>
        /// Runs every camera case and failure case in sequence against the same running service and
        /// storage.
        /// </summary>
        [Fact]
        public void OffloadsTheFractionsAndRefusesAfterAFailedOffload()
        {
            var port = server.Port.ToString();
            var falcon = MicroscopeTests.Verb("tem-offload", "127.0.0.1", port, server.Storage, "fractions=3");
            Assert.Equal(0, falcon.Code);
            Assert.Contains("run: 1 offloaded, 0 failed", falcon.Output);
            // 3 fractions × (16 + 256 × 256 × 2) bytes = 3 × 131088 = 393264 bytes, offloaded as
            // one job.
            Assert.Contains($"offload job Source_TFS Completed: {3 * (16 + 256 * 256 * 2)} bytes", falcon.Output);

            var cetaF = MicroscopeTests.Verb("tem-offload", "127.0.0.1", port, server.Storage, "BM-CetaF", "fractions=2");
            // 2 × (16 + 512 × 512 × 2) = 2 × 524304 = 1048608 bytes, under job type Unknown.
            Assert.Contains($"offload job Unknown Completed: {2 * (16 + 512 * 512 * 2)} bytes", cetaF.Output);
            // Registered where the camera wrote the fractions file in the service's storage.
            var registered = System.Text.RegularExpressions.Regex.Match(cetaF.Output, @"offload job Unknown Completed: \d+ bytes at (\S+)").Groups[1].Value;
            // The path after "at" is relative to the service storage, so combined with
            // server.Storage it must name an existing file.
            Assert.True(System.IO.File.Exists(System.IO.Path.Combine(server.Storage, registered)), registered);
            var ceta = MicroscopeTests.Verb("tem-offload", "127.0.0.1", port, server.Storage, "BM-Ceta");
            // The Ceta records no dose fractions, so the verb has nothing to offload and exits
            // with 1.
            Assert.Equal(1, ceta.Code);
            Assert.Contains("BM-Ceta does not record dose fractions: nothing to offload", ceta.Output);

            // EER (a Falcon 4 from server 7.3): every 4 ms frame of 0.1 s stored, the gain reference the server names registered.
            var eer = MicroscopeTests.Verb("tem-offload", "127.0.0.1", port, server.Storage, "BM-Falcon4", "server=7.3.0.0", "--eer");
            // 0.1 s in 4 ms frames gives 25 frames, so 25 × 131088 = 3277200 bytes.
            Assert.Contains($"offload job Source_TFS_EER Completed: {25 * (16 + 256 * 256 * 2)} bytes", eer.Output);
            // The gain reference is one 131088-byte file ending in ".gain", registered rather than
            // moved.
            Assert.Matches($"offload job GainReference Completed: {16 + 256 * 256 * 2} bytes at .*\\.gain \\(Register\\)", eer.Output);
            Assert.Contains("AcquisitionException: EerFractionation is not supported by FALCON4.",
                MicroscopeTests.Verb("tem-offload", "127.0.0.1", port, server.Storage, "BM-Falcon4", "--eer").Output);

            // The BioQuantum's fractions (MRC by the application's setting) moved into the storage one by one.
            var gatan = MicroscopeTests.Verb("tem-offload", "127.0.0.1", port, server.Storage, "BM-BioQuantum", "fractions=3");
            // All 3 fractions offload with none failing.
            Assert.Contains("run: 3 offloaded, 0 failed", gatan.Output);
            // Each of the 3 fractions is stored as its own _Fractions.mrc file of 131088 bytes.
            Assert.Equal(3, System.Text.RegularExpressions.Regex.Matches(gatan.Output, $"stored .*_Fractions.mrc: {16 + 256 * 256 * 2} bytes").Count);
            // No stored name may end in 0001.mrc.
            Assert.DoesNotContain("0001.mrc:", gatan.Output);

            // --missing makes the offload fail. The run reports 1 failed and the verb exits with
            // 1.
            var missing = MicroscopeTests.Verb("tem-offload", "127.0.0.1", port, server.Storage, "--missing");
            Assert.Equal(1, missing.Code);
            Assert.Contains("run: 0 offloaded, 1 failed", missing.Output);
            Assert.Contains("AcquisitionException: Offloading Fractions failed, check the connection with the storage server.", missing.Output);
            // The Ceta-F and the BioQuantum write their fractions into their own storage folder, not the working directory.
            foreach (var camera in new[] { "BM-CetaF", "BM-BioQuantum" })
            {
                // The image is still acquired and reported before the offload fails.
                var cameraMissing = MicroscopeTests.Verb("tem-offload", "127.0.0.1", port, server.Storage, camera, "--missing");
                Assert.Equal(1, cameraMissing.Code);
                Assert.Contains("image from acquisition 1 on " + camera, cameraMissing.Output);
                // The run folder named in the "acquisition run ... started" line must not exist,
                // since these cameras write into their storage folder.
                Assert.False(System.IO.Directory.Exists(System.Text.RegularExpressions.Regex.Match(cameraMissing.Output, @"acquisition run (\S+) started").Groups[1].Value));
            }

            // No service answers on the port from WebTestUtils.FreePort, so the connection is
            // refused and the verb exits with 1.
            var dead = MicroscopeTests.Verb("tem-offload", "127.0.0.1", WebTestUtils.FreePort().ToString(), server.Storage);
            Assert.Equal(1, dead.Code);
            Assert.Contains("Connection refused", dead.Output);
        }
    }
}
