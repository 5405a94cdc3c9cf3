/*
 * Base contract with a settable detector calibration and a read-only SEM configuration.
 */
namespace Rendario.Applications.WelterenMineral.BasicTypes.XrayAnalysis
{
    public interface IXrayAnalyser
    {
        IEdsSystemCalibration EdsXrayDetectorCalibration { get; set; }
        ISemConfiguration SemConfiguration { get; }
    }
}
