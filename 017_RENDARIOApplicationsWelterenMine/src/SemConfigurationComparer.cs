using System.Collections.Generic;

namespace Rendario.Applications.WelterenMineral.BasicTypes
{
    public class SemConfigurationComparer : IEqualityComparer<ISemConfiguration>
    {
        public bool Equals(ISemConfiguration x, ISemConfiguration y)
        {
            return SemConfigurationExtensions.IsIdenticalTo(x, y);
        }

        /// <summary>
        /// Hashing the exact voltage and the case-sensitive names can give different hashes to
        /// configurations that Equals treats as identical. This breaks dictionary and Distinct
        /// lookups for near-equal voltages or for names that differ only in case.
        /// </summary>
        public int GetHashCode(ISemConfiguration sc)
        {
            return (sc.BeamVoltageKV.GetHashCode() ^ sc.SemType.GetHashCode() ^ sc.XrayDetector.GetHashCode());
        }
    }
}
