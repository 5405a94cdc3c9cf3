/*
 * Bundles a solid solution's name, its enabled and trace flags, and its end-member variation ids
 * into one value set at construction.
 */
using System.Collections.Generic;

namespace Rendario.Applications.WelterenMineral.BasicTypes.XrayAnalysis
{
    public class SolidSolutionSpecification
    {
        public SolidSolutionName Name { get; private set; }
        public bool Enabled { get; private set; }
        public bool IsTrace { get; private set; }
        /// <summary>
        /// Kept as the sequence passed in, without copying or enumerating it, so a lazy sequence is
        /// evaluated again on each read.
        /// </summary>
        public IEnumerable<MineralVariationIdStandard> EndMembers { get; private set; }

        public SolidSolutionSpecification(
            SolidSolutionName name, 
            bool enabled,
            bool isTrace,
            IEnumerable<MineralVariationIdStandard> endMembers)
        {
            Name = name;
            Enabled = enabled;
            EndMembers = endMembers;
            IsTrace = isTrace;
        }
    }

}
