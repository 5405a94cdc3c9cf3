using System;
using System.Collections.Generic;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;

namespace WelterenMineralModel.Measurements.ElementQuant
{
    /// <summary>
    /// Quantification result for one grain: element weight percentages and the compositional range
    /// found most often.
    /// </summary>
    public sealed class SingleGrainQuant
    {
        /// <summary>
        ///     Details of the grain collected from the database table "grain"
        /// </summary>
        public IGrain ReferenceGrain { get; internal set; }

        /// <summary>
        /// Keyed by an int element identifier, with values in weight percent.
        /// </summary>
        public IReadOnlyDictionary<int,double> ElementWeightPercent { get; internal set; }

        /// <summary>
        ///     Most commonly occurring compositional range. Will be Guid.empty if none determined.
        /// </summary>
        public Guid CompositionalRangeId { get; internal set; }
    }
}
