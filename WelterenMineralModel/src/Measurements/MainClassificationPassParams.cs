/*
 * Bundles the services and numeric settings that a classification pass reads, so they travel as
 * one object. The constructor copies its arguments into get-only properties, while the reduction
 * settings go into a field that callers can still replace afterwards.
 */
using Rendario.Applications.WelterenMineral.BasicTypes.ProcessedResults.Measurements;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.BasicTypes.XrayAnalysis;
using Rendario.Applications.WelterenMineral.ProcessingTypes;
using Rendario.Applications.WelterenMineral.Report.Query.Common;
using System;

namespace WelterenMineralModel.Measurements
{
    /// <summary>
    /// Groups the inputs for the main classification pass in one immutable object. Only
    /// GlobalMineralReductionSettings stays a public, writable field.
    /// </summary>
    public class MainClassificationPassParams
    {
        /// <summary>
        /// Being a field rather than a get-only property, this can be reassigned after
        /// construction.
        /// </summary>
        public GlobalMineralReductionSettings GlobalMineralReductionSettings;
        public MainClassificationPassParams(IResultImagesUpdater imageUpdater,
            Guid classificationId,
            IMeasurementDataSource measurementDataSource,
            IMineralDatabase mineralDatabase,
            WelterenMineralSettings settings,
            IXRayReader xrayReader,
            GlobalMineralReductionSettings globalMineralReductionSettings,
            double edsDwellTime,
            MicronsPerPixel micronsPerPixel,
            bool removeLowCountXrays,
            double lowCountPhotonThreshold)
        {
            // No argument is checked for null, so null values are stored as given.
            ImageUpdater = imageUpdater;
            MeasurementDataSource = measurementDataSource;
            MineralDatabase = mineralDatabase;
            Settings = settings;
            XrayReader = xrayReader;
            // The parameter is named edsDwellTime, but the value is exposed as milliseconds.
            EdsDwellTimeMs =edsDwellTime;
            MicronsPerPixel = micronsPerPixel;
            RemoveLowCountXrays = removeLowCountXrays;
            // The threshold is stored without a range check, whether or not RemoveLowCountXrays is
            // set.
            LowCountPhotonThreshold = lowCountPhotonThreshold;

            GlobalMineralReductionSettings = globalMineralReductionSettings;
        }
        /// <summary>
        /// These get-only auto-properties are set once in the constructor, so the references cannot
        /// be swapped later, though the referenced objects may still change.
        /// </summary>
        public IResultImagesUpdater ImageUpdater { get; }
        public IMeasurementDataSource MeasurementDataSource { get; }
        public IMineralDatabase MineralDatabase { get; }
        public WelterenMineralSettings Settings { get; }
        public IXRayReader XrayReader { get; }
        public double EdsDwellTimeMs { get; }
        public MicronsPerPixel MicronsPerPixel { get; }
        public bool RemoveLowCountXrays { get; }
        public double LowCountPhotonThreshold { get; }
    }
}
