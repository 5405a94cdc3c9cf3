/*
 * Combines several classification passes so they act as one. Each pixel goes to every added pass
 * in the order they were added, and both finish notifications fan out the same way. Settings and
 * progress state come from the last pass added. The flags are true when any pass reports them,
 * while the calibration and Mn FWHM come from the last pass that has a value. At least one pass
 * must be added before the settings or progress state are read, because Last() throws on an empty
 * list.
 */
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.XrayAnalysis;
using Rendario.Applications.WelterenMineral.ProcessingTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.EdsCalibration;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.Report.Query.Common;

namespace WelterenMineralModel.Measurements
{
    public class CompoundClassificationPass : IClassificationPass
    {
        /// <summary>
        /// Holds the passes in the order they were added, and that order is the order in which they
        /// are run.
        /// </summary>
        private readonly List<IClassificationPass> _classificationPasses = new List<IClassificationPass>();

        public void AddClassificationPass(IClassificationPass pass)
        {
            _classificationPasses.Add(pass);
        }

        public WelterenMineralSettings WelterenMineralSettings => _classificationPasses.Last().WelterenMineralSettings;

        public IProgressState ProgressState => _classificationPasses.Last().ProgressState;

        public bool ShouldRun(IWelterenMineralAnalyser analyser)
        {
            // Gives true when at least one added pass wants to run, and false when no passes have
            // been added.
            return _classificationPasses.Any(pass => pass.ShouldRun(analyser));
        }

        public bool UsesElementQuantification => _classificationPasses.Any(pass => pass.UsesElementQuantification);

        public void ClassifyPixel(IWelterenMineralAnalyser welterenMineralAnalyser, IXRayPosition pixel, IXRayReader xrayReader)
        {
            foreach (var compoundClassificationPass in _classificationPasses)
            {
                compoundClassificationPass.ClassifyPixel(welterenMineralAnalyser, pixel, xrayReader);
            }
        }

        public void ClassificationFinished(IWelterenMineralAnalyser analyser)
        {
            _classificationPasses.ForEach(pass => pass.ClassificationFinished(analyser));
        }

        public void ClassificationFinished(IXRayDbContext context, IWelterenMineralAnalyser analyser)
        {
            _classificationPasses.ForEach(pass => pass.ClassificationFinished(context, analyser));
        }

        public bool HasEdsCalibrationChanged => _classificationPasses.Any(pass => pass.HasEdsCalibrationChanged);

        /// <summary>
        /// Passes later in the list take precedence, so with a calibration on the first and third
        /// of three passes, the third one's is returned, and null is returned when none has one.
        /// </summary>
        public IEdsDetectorCalibration EdsDetectorCalibrationModel => _classificationPasses.LastOrDefault(pass => pass.EdsDetectorCalibrationModel != null)?.EdsDetectorCalibrationModel;

        public VoltageKv MnFwhm => _classificationPasses.LastOrDefault(pass => pass.MnFwhm != null)?.MnFwhm;

        /// <summary>
        /// Takes the smallest hint: passes hinting 8, 2 and 5 give 2, and with no passes
        /// FirstOrDefault yields null, so the value falls back to 1.
        /// </summary>
        public int XraysPerBatchHint => _classificationPasses
            .OrderBy(o => o.XraysPerBatchHint)
        .FirstOrDefault()?.XraysPerBatchHint ?? 1;
    }

}
