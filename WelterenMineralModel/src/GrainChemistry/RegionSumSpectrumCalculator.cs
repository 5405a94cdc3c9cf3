/*
 * Sums the X-ray spectra of every position in a region by reading each raw spectrum through the
 * given IXrayIO and adding it into one running total.
 */
using System.Collections.Generic;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.QemScan;
using static Welteren.Database.ReadWriteContextManager;

namespace WelterenMineralModel.GrainChemistry
{
    public class RegionSumSpectrumCalculator : IRegionSumSpectrumCalculator
    {
        public ISpectrum ComputeSumSpectrum(IXrayIO xrayIO, ICollection<GlobalXrayPosition> region)
        {
            // This stays null, and null is returned, when the region is empty or every lookup
            // returns null.
            Spectrum sumSpectrum = null;

            foreach (GlobalXrayPosition position in region)
            {
                Spectrum spectrum = xrayIO.GetSpectrum((uint)position.RawSpectrumId, position.LiveTime, position.RealTime, null);
                if (spectrum != null)
                {
                    if (sumSpectrum == null)
                    {
                        // The first spectrum object itself becomes the accumulator, so later Add
                        // calls change it.
                        sumSpectrum = spectrum;
                    }
                    else
                    {
                        sumSpectrum.Add(spectrum, 0d);
                    }
                }
            }
            return sumSpectrum;
        }
    }
}
