// Stand-in for Welteren.Data.Import.Qemscan.QemscanDataHelper, a helper of another product's QEMSCAN
// import library, which no registry serves. The member ProjectFinder calls: the system configuration
// (SEM, X-ray detector, beam voltage) a QEMSCAN measurement's .isdx X-ray file was recorded with,
// read from the open file.
// Compiled into the Welteren assembly beside the XrayIO stand-in (001.props).
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.QemScan;

namespace Welteren.Data.Import.Qemscan
{
    public static class QemscanDataHelper
    {
        public static ISemConfiguration GetSemConfigurationInfoFromIsdx(IXrayIO xrayIo)
        {
            return new SystemConfiguration(xrayIo.SemType, xrayIo.XrayDetectorModelID, xrayIo.BeamVoltageKeV);
        }
    }
}
