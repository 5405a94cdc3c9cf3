/*
 * Defines a calculation that is fed pixel statistics for an image region, keyed by a key type the
 * caller chooses.
 */
using System.Collections.Generic;
using Rendario.Applications.WelterenMineral.BasicTypes.Classification.Pyramids.RawAccess;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Report
{

    public interface ICalculationOnPixelData<keytype>
    {
        /// <summary>
        /// Receives the statistics as a read-only map, so implementations cannot change the
        /// caller's dictionary through this parameter type.
        /// </summary>
        void AddFromRegion(IReadOnlyDictionary<keytype, ImageRegionStatistics> mineralStats);
    }
}
