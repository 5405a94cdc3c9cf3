namespace Rendario.Applications.WelterenMineral.BasicTypes.XrayAnalysis
{
    /// <summary>
    /// The error measures that are available for scoring a spectral fit.
    /// </summary>
    public enum ErrorCalculator
    {
        AbsoluteError,
        CorrelationError,
        Chi2Error,
        // Error over the whole spectrum.
        Spectum
    }
}
