using System;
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
        /// The voltage is left out of the hash and the names are hashed without regard to case,
        /// so configurations that Equals treats as identical always get the same hash, including
        /// near-equal voltages and names that differ only in case.
        /// </summary>
        public int GetHashCode(ISemConfiguration sc)
        {
            return (StringComparer.OrdinalIgnoreCase.GetHashCode(sc.SemType.ToString()) ^ StringComparer.OrdinalIgnoreCase.GetHashCode(sc.XrayDetector.ToString()));
        }
    }
}
