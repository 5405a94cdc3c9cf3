namespace Rendario.Applications.WelterenMineral.BasicTypes
{
    /// <summary>
    /// Describes the additional functionality for EMS spectra.
    /// </summary>
    public interface IEmsSpectrum : ISpectrum
    {
        /// <summary>
        /// Null when no BSE value was recorded with the spectrum.
        /// </summary>
        double? Bse { get; }

        /// <summary>
        /// Returns the whole spectrum as text in EMS format.
        /// </summary>
        string GetSpectrumAsEmsFormat();
        string Description { get; }
        
        string RtDet { get; }

        string EdsDetectorValue { get; }

        string AcquisitionSystem { get; }
    }
}
