/*
 * Console verbs that drive the mineral classification libraries. Each verb reads positional
 * arguments, builds the objects it needs, prints a short report and returns 0 when it completes.
 * The spectrum verbs share two steps. Configuration reads an optional SEM, detector and beam
 * voltage triple from a given argument index. ElementReferences then loads the element reference
 * spectra for that same configuration, so the configuration must exist before references are
 * loaded and analysed. MineralFromChemistry turns a SYMBOL=percent list into a Mineral for
 * synthesis and alignment. The remaining verbs write and reread an X-ray data file, read a
 * grey-level pyramid, and migrate a measurement database before printing its values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using QemScan.Measurement.XraySpectrumAnalysis;
using QemScan.SampleMeasurement;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.EdsCalibration.PeakAlignment;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.QemScan;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.ProcessingTypes;
using Rendario.Applications.WelterenMineral.Report.Query.Common;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Utils.Databases;
using Rendario.Applications.WelterenMineral.Utils.QSUtils;
using Welteren.Math.CurveFitting;
using Welteren.SpectrumProcessing.PeakAlignment;
using Welteren.SpectrumProcessing.Types;
using WelterenMineralModel;
using WelterenMineralModel.MineralDatabase;
using WelterenMineralModel.LogicMigrations;
using WelterenMineralModel.Measurements.Maps;
using WelterenMineralModel.Classification.Pyramids.RawAccess;

namespace Host
{
    /// <summary>
    /// The classification engine's jobs (part 023): mineral spectra from chemistry, spectrum
    /// quantification against the element references, EDS peak alignment, the X-ray data file,
    /// and the logic migration of an opened measurement database.
    /// </summary>
    public static class VerbsModel
    {
        /// <summary>
        /// Reads the SEM name, detector name and voltage only when all three arguments from index
        /// from exist, otherwise using built-in defaults at 15 kV. With five arguments and from =
        /// 3, 5 &lt; 6, so a lone SEM argument is ignored rather than rejected. The voltage uses
        /// the invariant culture, so 20.5 parses the same in every locale.
        /// </summary>
        private static SystemConfiguration Configuration(string[] args, int from)
        {
            return args.Length >= from + 3
                ? new SystemConfiguration(args[from], args[from + 1], double.Parse(args[from + 2], CultureInfo.InvariantCulture))
                : new SystemConfiguration("Teneo", "XFlash 6 Series", 15);
        }

        /// <summary>
        /// The element reference spectra of the configuration, from the mineral reference database
        /// FILE (created and migrated when missing).
        /// </summary>
        private static IDictionary<int, ISpectrumForClassification<long>> ElementReferences(string file, ISemConfiguration config)
        {
            // The SQLite provider is selected before the factory is created, as the other database
            // verbs do.
            VerbsDatabase.UseSQLite();
            // The path is made absolute first, so a relative FILE resolves against the current
            // directory.
            var factory = new MineralReferenceDbContextFactory(Path.GetFullPath(file), new MigratedDatabaseCacheManager(), new VerbsDatabase.NoLogicMigration());
            // Any creation or migration the warmup performs happens before the read-only
            // connection below is opened.
            new XRayDbContextWarmup(factory).Initialize();
            using (var context = factory.Connect(DbConnectMode.ReadOnly))
            {
                // The references are computed while the context is open and returned after it has
                // been disposed.
                return new ElementSpectraService().ReferencesForSystemConfig(context, config);
            }
        }

        /// <summary>
        /// SYMBOL=WEIGHT%,... as a mineral's components.
        /// </summary>
        private static Mineral MineralFromChemistry(string chemistry)
        {
            // Each comma-separated part becomes one component, so "Fe=46.55,S=53.45" gives Fe at
            // 46.55 and S at 53.45. A part without '=' throws at pair[1], and a repeated symbol is
            // added twice. The percentages are not checked to sum to 100.
            var mineral = new Mineral();
            foreach (var part in chemistry.Split(','))
            {
                var pair = part.Split('=');
                mineral.ListComponents.Add(new MineralComponent
                {
                    ElementSymbol = pair[0].Trim(),
                    Percentage = float.Parse(pair[1], CultureInfo.InvariantCulture)
                });
            }

            return mineral;
        }

        private static void PrintComposition(ISpectrumForClassification<long> spectrum, SpectralAnalysisEngine engine)
        {
            // Only the first result of the analysis is printed; with no result, "no composition"
            // is the only output.
            var composition = engine.AnalyseSpectrum(spectrum).FirstOrDefault();
            if (composition == null)
            {
                Console.WriteLine("no composition");
                return;
            }

            Console.WriteLine($"match {composition.Confidence.ToString("F4", CultureInfo.InvariantCulture)}");
            // Each element key is mapped back to its symbol through the periodic table. Each row
            // shows weight percent with two decimals in a width of 8, then the peak-ratio
            // concentration with four decimals.
            foreach (var element in composition.MineralComposition)
            {
                Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "  {0,-2} {1,8:F2} wt%  peak ratio {2:F4}",
                    QSPeriodicTable.GetElement(element.Key).Symbol, element.Value.ElementWeightPercentage, element.Value.PeakRatio.Concentration));
            }
        }

        [Verb("mineral-synthesize", "REFDB SYMBOL=WT%,... OUT.msa [SEM DETECTOR KV]  synthesise a mineral's reference spectrum from its chemistry and the element references, write it as EMSA")]
        static int MineralSynthesize(string[] args)
        {
            // The optional configuration starts at index 3, after REFDB, the chemistry and OUT.
            // The same config object feeds both the reference loading and the synthesis.
            var config = Configuration(args, 3);
            var references = ElementReferences(args[0], config);
            var mineral = MineralFromChemistry(args[1]);
            var mineralService = new MineralService(new NearbyMineralFinderService());
            var spectrum = mineralService.MineralCalculationService.CreateSyntheticSpectrumForMineral(config, references, mineral, null);
            // The synthetic spectrum is titled with the raw chemistry text and written to OUT as
            // EMSA text, replacing any existing file.
            var ems = new EmsSpectrum(spectrum, null, "Synthesised " + args[1]);
            File.WriteAllText(args[2], ems.GetSpectrumAsEmsFormat());
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "channels {0}  total counts {1}  live time {2:F4} s  Mn FWHM {3} keV",
                spectrum.ChannelCounts.Count, spectrum.TotalCounts, spectrum.LiveTime, spectrum.MnFWHMKv));
            return 0;
        }

        [Verb("spectrum-quantify", "REFDB SPECTRUM.msa [SEM DETECTOR KV]  quantify a measured spectrum against the element reference spectra (spectral analysis engine)")]
        static int SpectrumQuantify(string[] args)
        {
            // Here the configuration starts at index 2. The engine must be given the references
            // for that configuration before PrintComposition analyses the spectrum.
            var config = Configuration(args, 2);
            var engine = new SpectralAnalysisEngine();
            engine.SetReferencesForConfiguration(config, ElementReferences(args[0], config));
            var spectrum = EmsSpectrum.LoadFromFile(args[1], false);
            PrintComposition(spectrum.SpectrumForClassification, engine);
            return 0;
        }

        [Verb("eds-align", "REFDB SPECTRUM.msa SYMBOL=WT%,... [SEM DETECTOR KV]  peak alignment and resolution of the detector from a phase spectrum of known chemistry")]
        static int EdsAlign(string[] args)
        {
            var config = Configuration(args, 3);
            var references = ElementReferences(args[0], config);
            var spectrum = EmsSpectrum.LoadFromFile(args[1], false);
            // Weight percentages become mass fractions: Fe=46.55 turns into 0.4655.
            var chemistry = MineralFromChemistry(args[2]).GetChemistry().ToDictionary(c => c.Key, c => c.Value / 100.0);
            var shift = new SpectrumShiftFactory(new GaussianPeakFit(), VoltageKv.Create(config.BeamVoltageKeV), new CurveFitFactory(), new PeakAlignmentResampler());
            // A single standard is passed, labelled with the spectrum file's name without its
            // extension.
            var calibration = shift.AlignElementReferencesToMineralStandards(config,
                new[] { new MineralSpectrumChemistry(Path.GetFileNameWithoutExtension(args[1]), spectrum, chemistry) }, references);
            // The calibration result is printed through its ToString.
            Console.WriteLine(calibration);
            return 0;
        }

        [Verb("xray-file", "FILE.isdx SPECTRUM.msa...  write the spectra into the X-ray data file of a measurement, then read it back through the measurement's X-ray reader")]
        static int XrayFile(string[] args)
        {
            // args[0] is the data file and every later argument is one spectrum file, all loaded
            // before writing. With no spectrum files, the first use of spectra[0] throws after the
            // file has already been opened for writing.
            var spectra = args.Skip(1).Select(f => EmsSpectrum.LoadFromFile(f, false)).ToList();
            using (var writer = new XrayIO())
            {
                writer.OpenForWriting(args[0]);
                // The file's header settings come from the first spectrum only. An empty
                // acquisition system or detector falls back to the same defaults that
                // Configuration uses.
                writer.SemConfiguration = new SystemConfiguration(
                    string.IsNullOrEmpty(spectra[0].AcquisitionSystem) ? "Teneo" : spectra[0].AcquisitionSystem,
                    string.IsNullOrEmpty(spectra[0].RtDet) ? "XFlash 6 Series" : spectra[0].RtDet, spectra[0].BeamKeV);
                writer.ChannelEnergyKeV = spectra[0].EnergyPerChannelKeV;
                // The cast expects an offset in the ushort range 0 to 65535.
                writer.ZeroPeakChannelOffset = (ushort)spectra[0].ZeroPeakChannelOffset;
                // A spectrum without an Mn FWHM value gets 0.13 keV.
                writer.MnFwHmKv = (float)(spectra[0].MnFWHMKv ?? 0.13);
                foreach (var spectrum in spectra)
                {
                    // Channel counts are appended in argument order. Only the first spectrum's
                    // energy scale and beam settings reach the header.
                    writer.AppendSpectra(spectrum.ChannelCounts.ToArray());
                }
            }

            // The file is reopened only after the writer has been disposed at the end of its using
            // block. The reader receives a factory for fresh XrayIO instances.
            using (var reader = new MapsXRayReader(args[0], () => new XrayIO()))
            {
                Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "spectra {0}  channels {1}  beam {2} kV  {3:F4} keV/channel  zero peak at channel {4}  Mn FWHM {5:F3} keV",
                    reader.XrayCount, reader.NumChannelsForAllSpectra, reader.BeamVoltageKeV, reader.ChannelEnergyKeV, reader.ZeroPeakChannelOffset, reader.MnFwHmKv));
                var sample = reader.GetSampleSpectrum();
                Console.WriteLine($"sample spectrum: {sample.TotalCounts} counts, {sample.SemType()}");
            }

            return 0;
        }

        [Verb("pyramid-raw", "DIR [X,Y,W,H] [X,Y...]  raw access to a grey-level result pyramid: its tiles, the histogram of a region and the values at points")]
        static int PyramidRaw(string[] args)
        {
            // The pyramid parameters are read from DIR and paired with the same path.
            var info = new PyramidInfo(args[0], GrayScalePyramid.GetPyramidParameters(args[0]));
            using (var access = new RawPyramidAccessFactory(new RawPyramidTileProvider()).Create(info))
            {
                Console.WriteLine($"tiles {access.NumTiles()} of {access.TileSize.Width}x{access.TileSize.Height}");
                foreach (var arg in args.Skip(1))
                {
                    // Four numbers are read as a region X,Y,W,H. Any other count is read as a
                    // point from its first two numbers, so "10,20" prints the value at (10, 20),
                    // while a single number throws at n[1].
                    var n = arg.Split(',').Select(v => int.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                    if (n.Length == 4)
                    {
                        var histogram = access.GetHistogram(new ImageRegion(new System.Drawing.Rectangle(n[0], n[1], n[2], n[3])));
                        // Histogram bins are indexed by grey level and only non-empty bins are
                        // kept: bins [0,5,0,2] print "1:5 3:2".
                        var levels = histogram.Data.Select((count, grey) => new { grey, count }).Where(h => h.count > 0);
                        Console.WriteLine($"region {arg}: " + string.Join(" ", levels.Select(h => $"{h.grey}:{h.count}")));
                    }
                    else
                    {
                        Console.WriteLine($"({n[0]}, {n[1]}) {access.GetValueAtPoint(new System.Drawing.Point(n[0], n[1]))}");
                    }
                }
            }

            return 0;
        }

        /// <summary>
        /// Shows the acquisition system and detector of a spectrum as "system / detector" for the
        /// xray-file report.
        /// </summary>
        private static string SemType(this IEmsSpectrum spectrum) => $"{spectrum.AcquisitionSystem} / {spectrum.RtDet}";

        [Verb("logic-migrate", "FILE  open the measurement database FILE (created and migrated when missing) and run the logic migrations on it (mineral spectra live times, tile visibility, particle long axis and equivalent ellipse, grain inscribed-circle positions)")]
        static int LogicMigrate(string[] args)
        {
            VerbsDatabase.UseSQLite();
            // A missing file is created and populated with the default mineral reference data.
            var factory = VerbsDatabase.MeasurementFactory(args[0], XRayDbContextFactory.OnDbNotFound.CreateAndPopulateWithDefaultMineralReferenceData);
            // Schema migrations run before the live-time logic migration, which needs the latest
            // schema to open a read-write context.
            factory.MigrateToLatest();
            var migration = new MineralLiveTimeLogicMigration(new MineralService(new NearbyMineralFinderService()));
            using (var context = factory.Connect(DbConnectMode.ReadWrite))
            {
                // The migration runs on the same context that the values below are then read
                // through.
                migration.RunMigration(context);
                foreach (var spectrum in context.MineralReferenceSpectra.ToList())
                {
                    // A spectrum without a mineral prints an empty name, because string.Format
                    // writes null arguments as empty text.
                    Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0}: live time {1}", spectrum.Mineral?.Name, spectrum.LiveTime));
                }

                Console.WriteLine($"mineral spectra {context.MineralReferenceSpectra.Count()}");
                // The tile, particle and grain values are printed to show the database's state
                // after the migrations.
                Console.WriteLine($"acquisition tiles {context.AcquisitionTiles.Count()}, visible parts {context.AcquisitionTilePartsVisible.Count()}");
                foreach (var particle in context.ParticleCompositionProperties.ToList())
                {
                    Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "particle {0}: long axis {1:0.###}, equivalent ellipse {2:0.###}", particle.Id, particle.LongAxis, particle.EquivalentEllipseLength));
                }

                foreach (var grain in context.GrainProperties.ToList())
                {
                    Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "grain {0}: inscribed circle at {1:0.###}, {2:0.###}", grain.Id, grain.MaximumInscribedCircleStageX, grain.MaximumInscribedCircleStageY));
                }
            }

            return 0;
        }
    }
}
