/*
 * Describes a named compositional range by a Guid, a colour, an entire-range flag and a list of
 * points.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Newtonsoft.Json;

namespace Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions
{
    public interface ICompositionalRange
    {
        Guid Id { get; }

        string Name { get; }

        [JsonIgnore]
        SolidSolutionCompositionalRangeId GetTypeSafeId { get; }

        [JsonIgnore]
        SolidSolutionName EncompassingSolidSolution { get; }

        Color Colour { get; }

        bool EntireRangeFlag { get; }

        /// <summary>
        /// Exposed as a List, so anyone holding the interface can change the points in place.
        /// </summary>
        List<PointF> Points { get; }
    }
}
