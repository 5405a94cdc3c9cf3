/*
 * Describes grains merged under one reporting group entry, with their combined area, two perimeter
 * measures and weight.
 */
using System.Collections.Generic;
using Rendario.Applications.WelterenMineral.Report.Query.Common;

namespace Welteren.Report.Query.Common.ReportingTypes
{
    public interface IMergedGrain
    {
        ISecondaryListEntry ReportingGroupInfo { get;}

        /// <summary>
        /// Keyed by grain id, so each grain is held at most once.
        /// </summary>
        Dictionary<GrainId,IClassificationGrain> Grains { get; }

        AreaMicronsSquared Area { get; }

        LengthMicrons FreeSurfacePerimeter { get; }

        LengthMicrons MergedPerimeter { get; }

        WeightGrams Weight { get; }
    }
}
