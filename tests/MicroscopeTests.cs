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
    [Collection("Microscope")]
    public class MicroscopeTests
    {
        /// <summary>A fresh simulated microscope, the instrument created on it as the host does, destroyed after the job.</summary>
        private static void WithInstrument(Action<IInstrument> job, Action<SimulatedMicroscope> setUp = null)
        {
            SimulatedMicroscope.Current = new SimulatedMicroscope();
            setUp?.Invoke(SimulatedMicroscope.Current);
            var instrument = OneOmpFactory.CreateOneOMP(new OmpConfigurationBase());
            try
            {
                job(instrument);
            }
            finally
            {
                OneOmpFactory.DestroyOneOMP();
            }
        }

        private static double Mean(Rendario.Imaging.RawImage image)
        {
            double sum = 0;
            for (var y = 0; y < image.Descriptor.Height; y++)
                for (var x = 0; x < image.Descriptor.Width; x++)
                    sum += image.GetValue(x, y);
            return sum / (image.Descriptor.Width * (double)image.Descriptor.Height);
        }

        [Fact]
        public void CreatesTheInstrumentAndDestroysIt()
        {
            WithInstrument(instrument =>
            {
                Assert.Equal(new Version(7, 2, 0, 0), instrument.Configuration.TemServerVersion);
                Assert.Same(instrument, OneOmpFactory.Instrument);
                Assert.Contains(instrument.Detectors.Cameras, c => c.Name == "BM-Ceta");
            });
            Assert.Null(OneOmpFactory.Instrument);
        }

        [Fact]
        public void RefusesAServerOlderThan615()
        {
            SimulatedMicroscope.Current = new SimulatedMicroscope { ServerVersion = "6.0" };
            var e = Assert.Throws<NotSupportedException>(() => OneOmpFactory.CreateOneOMP(new OmpConfigurationBase()));
            Assert.Contains("6.15", e.Message);
            Assert.Null(OneOmpFactory.Instrument);
        }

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
                Assert.Equal(1e-6, optics.Projection.Focus, 12);
                Assert.Equal(5u, optics.Illumination.SpotSizeIndex);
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
                Assert.Equal(-1e-3, limits.Minimum, 9);

                stage.Move(new StagePosition(1e-4, 2e-4, 0, 0.1, 0), false, StageAxisMask.XY | StageAxisMask.A);
                Assert.Equal(1e-4, stage.Position.X, 9);
                Assert.Equal(2e-4, stage.Position.Y, 9);
                Assert.Equal(0.1, stage.Position.A, 9);

                // Only the axes in the mask move.
                stage.Move(new StagePosition(5e-4, 5e-4, 0, 0, 0), false, StageAxisMask.Y);
                Assert.Equal(1e-4, stage.Position.X, 9);
                Assert.Equal(5e-4, stage.Position.Y, 9);

                Assert.Throws<StageException>(() => stage.Move(new StagePosition(1, 0, 0, 0, 0), false, StageAxisMask.X));
                Assert.Equal(1e-4, stage.Position.X, 9);
                // The single tilt holder has no beta axis.
                Assert.Throws<StageException>(() => stage.GetAxesLimits(StageAxisMask.B));
            });
        }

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

        [Fact]
        public void CameraImagesFollowStageAndDefocus()
        {
            WithInstrument(instrument =>
            {
                var camera = instrument.Detectors.Cameras.Single(c => c.Name == "BM-Generic");
                var acqParams = camera.GetDefaultAcqParams();
                acqParams.Readout.Area = new System.Drawing.Rectangle(0, 0, 128, 128);
                double Pixel(int x, int y) => camera.AcquireImage(acqParams).RawImage.GetValue(x, y);
                var before = Pixel(10, 10);

                instrument.Column.Stage.Move(new StagePosition(50e-9, 0, 0, 0, 0), false, StageAxisMask.X);
                Assert.NotEqual(before, Pixel(10, 10));

                double Max() { var i = camera.AcquireImage(acqParams).RawImage; double m = 0; for (var y = 0; y < 128; y++) for (var x = 0; x < 128; x++) m = Math.Max(m, i.GetValue(x, y)); return m; }
                var sharp = Max();
                instrument.Column.Optics.Projection.DeFocus = -20e-6;
                Assert.True(Max() < sharp, "defocus blurs the particles");
            });
        }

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

                Assert.Throws<AutoloaderException>(() => autoloader.LoadCartridge(5));
                Assert.Throws<AutoloaderException>(() => autoloader.LoadCartridge(12));
            });
        }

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

        [Fact]
        public void RefusesTheServiceModeLicence()
        {
            WithInstrument(instrument =>
            {
                Assert.False(instrument.Dongle.IsServiceDonglePresent());
                Assert.False(instrument.Dongle.IsFactoryDonglePresent());
            });
        }

        [Fact]
        public void VerbsRunTheJobs()
        {
            SimulatedMicroscope.Current = new SimulatedMicroscope();
            Assert.Equal(0, Host.Program.Main(new[] { "tem-create" }));
            Assert.Equal(0, Host.Program.Main(new[] { "tem-stage", "1e-5", "0", "0", "0", "0", "X" }));
            Assert.Equal(1, Host.Program.Main(new[] { "tem-stage", "1", "0", "0", "0", "0", "X" }));
            Assert.Equal(0, Host.Program.Main(new[] { "tem-camera", "BM-Falcon", "64", "64" }));
            Assert.Equal(0, Host.Program.Main(new[] { "tem-autoloader", "load", "0", "unload" }));
            Assert.Equal(1, Host.Program.Main(new[] { "tem-licence" }));
            Assert.Equal(1, Host.Program.Main(new[] { "tem-create", "6.0" }));
        }
    }

    /// <summary>The offload job: a camera image registered through the camera offload service stand-in (part 003's server).</summary>
    [Collection("Microscope")]
    public class MicroscopeOffloadTests : IClassFixture<CameraOffloadServerFixture>
    {
        private readonly CameraOffloadServerFixture server;

        public MicroscopeOffloadTests(CameraOffloadServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public void OffloadsAnAcquiredImageAndReportsAFailedOne()
        {
            SimulatedMicroscope.Current = new SimulatedMicroscope();
            var port = server.Port.ToString();
            Assert.Equal(0, Host.Program.Main(new[] { "tem-offload", "127.0.0.1", port, server.Storage, "BM-Falcon" }));
            var file = System.IO.Directory.GetFiles(server.Storage, "*.raw", System.IO.SearchOption.AllDirectories).Single();
            Assert.True(new System.IO.FileInfo(file).Length >= 512 * 512 * 2);

            Assert.Equal(1, Host.Program.Main(new[] { "tem-offload", "127.0.0.1", port, server.Storage, "--missing" }));
        }
    }
}
