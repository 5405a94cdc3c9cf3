using System.Collections.Generic;

namespace WelterenMineralModel.Reporting.Particles
{
    /// <summary>
    /// Interface to be implemented by query-specific particle output classes
    /// </summary>
    public interface ISizeReporting
    {
        /// <summary>
        /// Provide an array of output particle areas
        /// </summary>
        void SetAreas(IEnumerable<double> areas);
    }
}
