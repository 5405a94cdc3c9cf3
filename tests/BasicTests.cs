/*
 * Checks formula parsing, backscatter calibration curves, the EMSA and spx spectrum readers, the
 * quad transform run through the host, writing and reading a greyscale pyramid, element lookups,
 * the background message pump, image-region masks and spectrum addition. Each test instance
 * creates its own temporary directory, which Dispose removes recursively with everything in it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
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
using Xunit;

namespace Tests
{
    /// <summary>Jobs of 022 utilities, 017 basic types, 012 processing types, 024 maths and 029 report calculations.</summary>
    public class BasicTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "basictests-" + Guid.NewGuid().ToString("N"));

        public BasicTests() => Directory.CreateDirectory(_dir);

        public void Dispose() => Directory.Delete(_dir, true);

        /// <summary>
        /// Keys the parser's result by element symbol so that checks can index it with strings; the
        /// values are percentages.
        /// </summary>
        private static Dictionary<string, double> Weights(string formula) =>
            new ChemicalFormulaParser().ParseWeightPercentage(formula).ToDictionary(kv => kv.Key.Symbol, kv => kv.Value);

        [Fact]
        public void FormulaGivesWeightPercentages()
        {
            var quartz = Weights("SiO2");
            // Si 28.086 / (28.086 + 2 * 15.999) = 28.086 / 60.084 = 46.74%.
            Assert.Equal(46.74, quartz["Si"], 2);
            Assert.Equal(53.26, quartz["O"], 2);
        }

        [Fact]
        public void FormulaReadsBracketsDecimalsHydratesAndCharges()
        {
            // The bracket multiplies its contents by 2: Mg 0.8 * 2 = 1.6 and Fe 0.2 * 2 = 0.4.
            var olivine = new ChemicalFormulaParser().ParseAtomicProportions("(Mg0.8Fe0.2)2SiO4").ToDictionary(kv => kv.Key.Symbol, kv => kv.Value);
            Assert.Equal(1.6, olivine["Mg"], 6);
            Assert.Equal(0.4, olivine["Fe"], 6);
            Assert.Equal(4, olivine["O"], 6);
            // The hydrate dot adds two waters, giving a total of 172.17. Ca is 40.078 / 172.17 =
            // 23.28%.
            Assert.Equal(23.28, Weights("CaSO4·2H2O")["Ca"], 2);
            // The charge 2+ must not change the weight of Fe.
            Assert.Equal(Weights("FeO")["Fe"], Weights("Fe2+O")["Fe"], 6);
        }

        [Fact]
        public void FormulaCommaSharesTheSiteEvenlyOrGeometrically()
        {
            // The comma shares the site of 2 evenly between Fe and Mg, 1 each.
            var even = new ChemicalFormulaParser().ParseAtomicProportions("(Fe,Mg)2SiO4").ToDictionary(kv => kv.Key.Symbol, kv => kv.Value);
            Assert.Equal(1.0, even["Fe"], 6);
            Assert.Equal(1.0, even["Mg"], 6);
            // The geometric style weights the listed elements 1, 0.5 and 0.25 in turn, a sum of
            // 1.75. Ti gets 1 / 1.75 and Mn, the third, gets 0.25 / 1.75.
            var geometric = new ChemicalFormulaParser().ParseAtomicProportions("Ti,O,Mn", ChemicalFormulaParser.AmbiguousElementStyle.Geometric)
                .ToDictionary(kv => kv.Key.Symbol, kv => kv.Value);
            Assert.Equal(1 / 1.75, geometric["Ti"], 6);
            Assert.Equal(0.25 / 1.75, geometric["Mn"], 6);
        }

        [Theory]
        [InlineData("Xx2O")]
        [InlineData("SiO2)")]
        [InlineData("(SiO2")]
        [InlineData("Si$O2")]
        public void FormulaRejectsUnknownElementsAndBadBrackets(string formula)
        {
            // ThrowsAny accepts any exception type, so each bad formula only has to fail somehow.
            Assert.ThrowsAny<Exception>(() => new ChemicalFormulaParser().ParseWeightPercentage(formula));
        }

        [Fact]
        public void CalibratedBackscatterMeetsTheStandardsAndRisesWithAtomicNumber()
        {
            // The three standards must give exactly 42, 130 and 232, to 6 decimals.
            Assert.Equal(42, TheoreticalBseCurveFactory.GetEstimatedBseForMaterial("SiO2"), 6);
            Assert.Equal(130, TheoreticalBseCurveFactory.GetEstimatedBseForMaterial("Cu"), 6);
            Assert.Equal(232, TheoreticalBseCurveFactory.GetEstimatedBseForMaterial("Au"), 6);
            Assert.True(TheoreticalBseCurveFactory.GetEstimatedBseForMaterial("PbS") > TheoreticalBseCurveFactory.GetEstimatedBseForMaterial("FeS2"));
            // The lookup by name accepts the lower-case "silicon".
            Assert.Equal("Si", QSPeriodicTable.GetElementByName("silicon").Symbol);
            // An unknown symbol gives null; it does not throw.
            Assert.Null(QSPeriodicTable.GetElement("Qq"));
        }

        [Fact]
        public void EmsaSpectrumIsReadWithItsEnergyCalibration()
        {
            // Six points are given in two rows of three. XPERCHAN 10 eV becomes 0.01 keV, OFFSET
            // -20 eV becomes -0.02 keV and MNFWHM 125 eV becomes 0.125 keV.
            var text = "#FORMAT : EMSA/MAS Spectral Data File\n#NPOINTS : 6\n#XUNITS : eV\n#XPERCHAN : 10.0\n#OFFSET : -20\n#CHOFFSET : 2\n" +
                       "#BEAMKV : 20.0\n#LIVETIME : 0.5\n#MNFWHM : 125\n#SPECTRUM : start\n100, 200, 50\n5, 7, 9\n#ENDOFDATA : \n";
            var spectrum = EmsSpectrum.LoadFromEMSStream(new StringReader(text), false);
            Assert.Equal(new long[] { 100, 200, 50, 5, 7, 9 }, spectrum.ChannelCounts.ToArray());
            Assert.Equal(0.01, spectrum.EnergyPerChannelKeV, 9);
            Assert.Equal(-0.02, spectrum.ZeroPeakEnergyOffsetKeV.Value, 9);
            Assert.Equal(0.125, spectrum.MnFWHMKv.Value, 9);
            Assert.Equal(2, spectrum.ZeroPeakChannelOffset);
            Assert.Equal(20, spectrum.BeamKeV);

            var shifted = EmsSpectrum.LoadFromEMSStream(new StringReader(text), true);
            Assert.Equal(0, shifted.ZeroPeakChannelOffset);
            // With shifting on, the channel offset becomes 0 and the expected counts have 7 and 9
            // moved two channels down, with zeros everywhere else.
            Assert.Equal(new long[] { 0, 0, 7, 9, 0, 0 }, shifted.ChannelCounts.ToArray());
        }

        [Fact]
        public void SpxSpectrumIsReadWithItsEnergyCalibration()
        {
            var file = Path.Combine(_dir, "s.spx");
            File.WriteAllText(file,
                "<TRTSpectrum><ClassInstance Type=\"TRTSpectrum\"><TRTHeaderedClass>" +
                "<ClassInstance Type=\"TRTSpectrumHardwareHeader\"><RealTime>600</RealTime><LifeTime>500</LifeTime><DeadTime>17</DeadTime><ZeroPeakPosition>2</ZeroPeakPosition></ClassInstance>" +
                "<ClassInstance Type=\"TRTDetectorHeader\"><Type>XFlash</Type></ClassInstance>" +
                "<ClassInstance Type=\"TRTESMAHeader\"><PrimaryEnergy>15</PrimaryEnergy><ElevationAngle>35</ElevationAngle></ClassInstance>" +
                "</TRTHeaderedClass><ClassInstance Type=\"TRTSpectrumHeader\"><Date>13.12.2026</Date><Time>10:15:00</Time><ChannelCount>4</ChannelCount>" +
                "<CalibLin>0.01</CalibLin><SigmaAbs>0.0004</SigmaAbs><SigmaLin>0.0009</SigmaLin></ClassInstance>" +
                "<Channels>1,2,3,4</Channels></ClassInstance></TRTSpectrum>");
            // ZeroPeakPosition 2 at CalibLin 0.01 keV per channel gives the offset -2 * 0.01 =
            // -0.02 keV checked below. LifeTime 500 comes out as 0.5.
            var spectrum = SpxSpectrum.LoadFromFile(file, false);
            Assert.Equal(new long[] { 1, 2, 3, 4 }, spectrum.ChannelCounts.ToArray());
            Assert.Equal(0.01, spectrum.EnergyPerChannelKeV, 9);
            Assert.Equal(-0.02, spectrum.ZeroPeakEnergyOffsetKeV.Value, 9);
            Assert.Equal(0.5, spectrum.LiveTime.Value, 9);
            Assert.Equal(15, spectrum.BeamKeV);
        }

        /// <summary>
        /// The last reference argument rescales the calibrated grey from 0..255 to 0..100; for
        /// example, 130 / 2.55 ≈ 50.98.
        /// </summary>
        private static BseCalibrationEntry Entry(string formula, byte measured, byte calibrated) =>
            BseCalibrationEntry.Create(measured, calibrated,
                BseCalibrationReference.CreateForUnitTestsAndDontUseDirectlyBecauseThisIsSupposedToBeImmutable(formula, formula, 0, calibrated / 2.55));

        [Fact]
        public void BseCalibrationCurveMapsMeasuredToCalibratedGrey()
        {
            // Each standard is measured 10 grey levels above its calibrated value.
            var entries = new[] { Entry("SiO2", 52, 42), Entry("Cu", 140, 130), Entry("Au", 242, 232) };
            Assert.Equal(BseCalibrationCurveFactory.BseCalibrationValidationChecks.Success,
                         BseCalibrationCurveFactory.ValidateIfUserDefinitelyMeasuredIncorrectStandard(entries));
            var curve = BseCalibrationCurveFactory.ComputeCalibrationCurve(entries, 1);
            Assert.Equal(130, curve.GetCalibratedBse8Bit(140));
            Assert.Equal(0, curve.GetCalibratedBse8Bit(0));
            // 255 maps to 245, ten below, as the standards do; 0 stays at 0.
            Assert.Equal(245, curve.GetCalibratedBse8Bit(255));
        }

        [Fact]
        public void BseCalibrationChecksCatchMislabelledAndClampedStandards()
        {
            Assert.Equal(BseCalibrationCurveFactory.BseCalibrationValidationChecks.MislabelledStandard,
                         BseCalibrationCurveFactory.ValidateIfUserDefinitelyMeasuredIncorrectStandard(new[] { Entry("SiO2", 150, 42), Entry("Cu", 140, 130) }));
            Assert.Equal(BseCalibrationCurveFactory.BseCalibrationValidationChecks.StandardClampedToBlack,
                         BseCalibrationCurveFactory.ValidateIfUserDefinitelyMeasuredIncorrectStandard(new[] { Entry("SiO2", 0, 42), Entry("Cu", 255, 130) }));
            // A single standard is too few to build a curve.
            Assert.Throws<ArgumentException>(() => BseCalibrationCurveFactory.ComputeCalibrationCurve(new[] { Entry("Cu", 140, 130) }));
        }

        [Fact]
        public void TheoreticalBseCurvePredictsMeasurementFromFormula()
        {
            var curve = TheoreticalBseCurveFactory.ComputeTheoreticalBseCurve(new[]
            {
                new MeasuredMaterial("SiO2", 52), new MeasuredMaterial("Cu", 140), new MeasuredMaterial("Au", 242)
            }, 1);
            // The curve fitted from the three measured materials must predict Cu's own
            // measurement, 140.
            Assert.Equal(140, curve.GetExpectedBseValueForMaterial("Cu"), 6);
            // A single material is refused, as with the calibration curve.
            Assert.Throws<ArgumentException>(() => TheoreticalBseCurveFactory.ComputeTheoreticalBseCurve(new[] { new MeasuredMaterial("Cu", 1) }));
        }

        [Fact]
        public void QuadToQuadTransformMapsPixelToStageCoordinates()
        {
            // The square onto a trapezoid narrowing to 20..80 at its foot: H = [1 1/3 0; 0 5/3 0; 0 1/150 1].
            var output = BasicMineralTests.RunHost("quad-transform", "0,0,100,0,100,100,0,100", "0,0,100,0,80,100,20,100", "100,100", "50,50");
            // For (100, 100): H gives (100 + 100 / 3, 500 / 3, 1 + 100 / 150) = (133.33, 166.67,
            // 1.667), which divides to (80, 100), the trapezoid's corner.
            Assert.Contains("(100, 100) -> (80, 100)", output);
            Assert.Contains("(50, 50) -> (50, 62.5)", output); // (66.67, 83.33) / (1 + 50/150)
        }

        [Fact]
        public void GrayScalePyramidIsWrittenAndReadBack()
        {
            var dir = Path.Combine(_dir, "pyr");
            using (var pyramid = new GrayScalePyramid(dir, new Size(3000, 1500), new PyramidImageCache()))
            {
                // The left half, a 1500 x 1500 block, is written at 0.5, and a 100 x 100 block in
                // the bottom-right corner is written at 1.0. Everything else stays unwritten.
                pyramid.Update(new[]
                {
                    Tuple.Create((IImageRegion)new ImageRegion(new Rectangle(0, 0, 1500, 1500)), 0.5),
                    Tuple.Create((IImageRegion)new ImageRegion(new Rectangle(2900, 1400, 100, 100)), 1.0)
                });
            }
            var info = new PyramidInfo(dir, GrayScalePyramid.GetPyramidParameters(dir));
            Assert.Equal(new Size(3000, 1500), info.OverallSize);
            // A 3000 x 1500 image must give three levels.
            Assert.Equal(3, info.Levels);
            Assert.True(File.Exists(info.PathToTile(0, 2, 1)));
            Assert.True(File.Exists(info.PathToTile(2, 0, 0)));
            var p = info.PyramidParameters;
            using (var reader = new ImagePyramid(p.TileSize, p.ImagePos, p.ImageSize, p.Step,
                       new GrayscaleTileImageProvider(Path.Combine(dir, "data"), p.TileSize, p.FilePathTemplate, null, true)))
            using (var image = (Bitmap)reader.ReadImage(new Rectangle(1499, 1499, 1501, 1)))
            using (var pixels = LockedBitmap.CreateReadonly(image))
            {
                // Reading row 1499 from x 1499: the first pixel lies in the 0.5 block and reads
                // 128. The pixel at offset 1 is x 1500, outside both blocks, and reads 0. Offset
                // 1500 is x 2999 in the 1.0 block and reads 255.
                Assert.Equal(128, pixels.GetPixelIndex(pixels.PixelOffset(0, 0)));
                Assert.Equal(0, pixels.GetPixelIndex(pixels.PixelOffset(1, 0)));
                Assert.Equal(255, pixels.GetPixelIndex(pixels.PixelOffset(1500, 0)));
            }
        }

        [Fact]
        public void AnElementIsNotEqualToItsSymbol()
        {
            var iron = QSPeriodicTable.GetElement("Fe");

            // Equals with a string is false, even when the string is the element's own symbol.
            Assert.False(iron.Equals("Fe"));
            // The lookups by symbol and by atomic number 26 must give equal elements.
            Assert.Equal(iron, QSPeriodicTable.GetElement(26));
        }

        [Fact]
        public void MessagePumpBlockUntilEmptyWaitsForTheQueuedWork()
        {
            var pump = new BackgroundMessagePump();
            pump.Start();
            for (var i = 0; i < 50; i++)
            {
                // A new flag is captured on each pass, so one pass cannot see a flag set by an
                // earlier one.
                var done = false;
                pump.AddWork(() => { System.Threading.Thread.Sleep(2); done = true; });
                // BlockUntilEmpty must not return before the queued work has run, checked over 50
                // passes with 2 ms of work each.
                pump.BlockUntilEmpty();
                Assert.True(done, "pass " + i);
            }

            // The pump must stop within 5 seconds.
            Assert.True(pump.StopAsync().Wait(5000));
        }

        [Fact]
        public void ImageRegionIncludesOnlyPixelsItsMaskMarks()
        {
            // A 2 x 1 segment at (10, 10). Its mask holds 255 for the first pixel and 0 for the
            // second, and only the 255 pixel counts as included.
            var region = new ImageRegion(new[] { new RegionSegment(new Rectangle(10, 10, 2, 1), new byte[,,] { { { 255 }, { 0 } } }) });
            Assert.True(region.Includes(new Point(10, 10)));
            Assert.False(region.Includes(new Point(11, 10)));
        }

        [Fact]
        public void AddedSpectrumIsClassifiedWithTheSummedCounts()
        {
            // 1024 channels of one count each.
            var spectrum = new Spectrum(Enumerable.Repeat(1L, 1024), 15, 0.01, 0.13, 0, 1, 1, 0);
            var before = spectrum.SpectrumForClassification.Points.Sum();
            spectrum.Add(new Spectrum(Enumerable.Repeat(1L, 1024), 15, 0.01, 0.13, 0, 1, 1, 0), 1);
            // After adding an equal spectrum with factor 1, the spectrum used for classification
            // must hold twice the counts.
            Assert.Equal(2 * before, spectrum.SpectrumForClassification.Points.Sum());
        }

        [Fact]
        public void SpxSpectrumDateWithDotsIsReadDayFirst()
        {
            var file = Path.Combine(_dir, "d.spx");
            File.WriteAllText(file,
                "<TRTSpectrum><ClassInstance Type=\"TRTSpectrum\"><TRTHeaderedClass>" +
                "<ClassInstance Type=\"TRTSpectrumHardwareHeader\"><RealTime>600</RealTime><LifeTime>500</LifeTime><DeadTime>17</DeadTime><ZeroPeakPosition>2</ZeroPeakPosition></ClassInstance>" +
                "<ClassInstance Type=\"TRTDetectorHeader\"><Type>XFlash</Type></ClassInstance>" +
                "<ClassInstance Type=\"TRTESMAHeader\"><PrimaryEnergy>15</PrimaryEnergy><ElevationAngle>35</ElevationAngle></ClassInstance>" +
                "</TRTHeaderedClass><ClassInstance Type=\"TRTSpectrumHeader\"><Date>5.3.2020</Date><Time>10:11:12</Time><ChannelCount>4</ChannelCount>" +
                "<CalibLin>0.01</CalibLin><SigmaAbs>0.0004</SigmaAbs><SigmaLin>0.0009</SigmaLin></ClassInstance>" +
                "<Channels>1,2,3,4</Channels></ClassInstance></TRTSpectrum>");
            // 5 March, not 3 May.
            Assert.Equal(new DateTime(2020, 3, 5, 10, 11, 12), SpxSpectrum.LoadFromFile(file, false).Date);
        }

        [Fact]
        public void VanadiumLLinesAreItsOwnNotChromiums()
        {
            var l = QSPeriodicTable.GetElement("V").Energy.GetEnergies(QSElement.XrayEnergy.ElementLine.L);
            // Item3 of each L-line entry holds the energy. The first three must be vanadium's
            // 511.3, 511.3 and 519.2.
            Assert.Equal(new[] { 511.3, 511.3, 519.2 }, l.Values.Take(3).Select(v => v.Item3));
        }
    }
}
