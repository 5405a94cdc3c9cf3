namespace WelterenMineralModel
{
    public class IntermediateFilenames
    {
        //Input structure, could be a better home.
        public const string ELEMENT_FOLDERNAME_PREFIX = "Element";

        //Once res.lzd and sig.lzd / spc.lzd are unzipped, they may be stored if we are saving intermediate files
        public const string LEGACY_PROCESSED_FOLDER = "processed";
        /// <summary>
        /// The name used for the processed folder in the new scheme.
        /// </summary>
        public const string PROCESSED_FOLDER = "results";

        //Some intermediate files that are stored in the processed folder
        public const string ANALYSIS_SETTINGS = "analysis_settings.xml";
        public const string MEASUREMENT_PROPERTIES = "measurement_properties.xml";
        public const string SPECTRUM_SUM = "SpectrumSum.ems";
        public const string ClassificationComplete = "ClassificationComplete.txt";
    }
}
