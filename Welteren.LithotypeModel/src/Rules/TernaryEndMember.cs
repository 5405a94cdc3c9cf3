/*
 * Named group of minerals forming one corner of a ternary rule set; it must hold at least one
 * mineral.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static Rendario.Applications.WelterenMineral.BasicTypes.MineralId;
using MoreLinq;

namespace Welteren.LithotypeModel.Rules
{
    public class TernaryEndMember
    {
        public string Name { get; private set; }
        public IEnumerable<Mineral> Minerals { get; private set; }

        public TernaryEndMember(string name, IEnumerable<Mineral> minerals)
        {
            Name = name;
            // Copied into an array, so later changes to the caller's sequence do not affect this
            // end member.
            Minerals = minerals.ToArray();

            if (!Minerals.Any())
                throw new ArgumentException("Minerals must be a non-empty collection", nameof(minerals));

        }
    }
}
