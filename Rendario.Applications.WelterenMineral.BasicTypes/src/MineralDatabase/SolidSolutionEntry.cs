/*
 * Groups mineral database entries under one solid solution name. Each group carries an id and
 * flags for spatial reduction, trace status and default enabled state. The name is available both
 * as the typed SolidSolutionName and as its string. Of these, only the flags can change after
 * construction.
 */
namespace Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase
{
    using System;
    using System.Collections.Generic;

    using Rendario.Applications.WelterenMineral.Utils;

    public class SolidSolutionEntry : SolidSolutionName.ISource
    {
        public enum SolidSolutionDefaultState
        {
            Enabled,
            Disabled
        }

        private static readonly Guid UnclassifiedGuid = GuidUtility.CreateSolidSolutionGuid(SolidSolutionName.Unclassified.AsString);

        /// <summary>
        /// Optional arguments default to not spatial-reduction, not trace, and Enabled. The passed
        /// list is kept as the same object, so the caller's later changes show through
        /// ContainedMinerals.
        /// </summary>
        public SolidSolutionEntry(Guid solidSolutionId, SolidSolutionName name, List<MineralDatabaseEntry> mineralsInSolidSolution, bool spatialReductionMineral = false, bool isTrace = false, SolidSolutionDefaultState defaultState = SolidSolutionDefaultState.Enabled)
        {
            this.Id = solidSolutionId;
            this.NameTypeSafe = name;
            this.SpatialReductionMineral = spatialReductionMineral;
            this.IsTrace = isTrace;
            this.DefaultState = defaultState;
            this.ContainedMinerals = mineralsInSolidSolution;
        }

        public IReadOnlyList<MineralDatabaseEntry> ContainedMinerals { get; }
        public override string ToString()
        {
            return $"{this.NameAsString}";
        }

        public string NameAsString => this.NameTypeSafe.AsString;

        public SolidSolutionName NameTypeSafe { get; private set; }

        public bool SpatialReductionMineral { get; set; }

        // Indicates whether the range represents a trace mineral or not
        public bool IsTrace { get; set; }

        // Recommended classification in UI for false positive prevention
        public SolidSolutionDefaultState DefaultState { get; set; }

        public Guid Id { get; private set; }

        /// <summary>
        /// Compares the name string, the three flags and Id, but not ContainedMinerals. Entries
        /// that differ only in their minerals therefore count as the same. A null other throws
        /// NullReferenceException.
        /// </summary>
        public bool IsSame(SolidSolutionEntry other)
        {
            return this.NameAsString == other.NameAsString &&
                this.SpatialReductionMineral == other.SpatialReductionMineral &&
                this.IsTrace == other.IsTrace && this.DefaultState == other.DefaultState && this.Id == other.Id;
        }
    }
}
