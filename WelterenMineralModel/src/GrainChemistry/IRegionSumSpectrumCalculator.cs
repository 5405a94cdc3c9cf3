using System.Collections.Generic;
using Rendario.Applications.WelterenMineral.BasicTypes.QemScan;
using Rendario.Applications.WelterenMineral.BasicTypes;
using static Welteren.Database.ReadWriteContextManager;

namespace WelterenMineralModel.GrainChemistry
{
    /// <summary>
    /// Utility for computing sum spectra of arbitrary regions.
    /// </summary>
    public interface IRegionSumSpectrumCalculator
    {
        /// <summary>
        /// Compute the sum spectrum for a set of points.
        /// </summary>
        /// <param name="xrayIO">access to raw spectra</param>
        /// <param name="region">points to add up</param>
        /// <returns>Sum of spectra if there were any. Otherwise null.</returns>
        ISpectrum ComputeSumSpectrum(IXrayIO xrayIO, ICollection<GlobalXrayPosition> region);
    }
}
