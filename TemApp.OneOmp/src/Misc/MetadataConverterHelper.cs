namespace TemApp.OneOmp.Misc
{
    using Rendario.Applications.Common.Omp.Interface;
    using Rendario.Applications.Common.Omp.Interface.HelperClasses;

    /// <summary>
    /// Converter Helper generic class
    /// </summary>
    public sealed class MetadataConverterHelper : MetadataConverterHelperBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MetadataConverterHelper"/> class.
        /// </summary>
        /// <param name="instrument">Instrument used by the Converter Helper.</param>
        public MetadataConverterHelper(IInstrument instrument) : base(instrument)
        {
        }
    }
}
