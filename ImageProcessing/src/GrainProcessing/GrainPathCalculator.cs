/*
 * Turns a grain's region outlines into one SVG path string. GenerateInput shifts every perimeter
 * point into coordinates relative to the particle, and GeneratePath then writes each outline as a
 * move to its first point, a line to each later point and a close. An outline with no points is
 * skipped, so input with none gives an empty string.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using Rendario.Applications.WelterenMineral.BasicTypes.Classification;

namespace ImageProcessing.GrainProcessing
{
    /// <summary>
    /// The outlines of a grain's regions, in pixels relative to the top-left corner of its particle.
    /// </summary>
    public class GrainPathInputData
    {
        public GrainPathInputData(IReadOnlyList<Point[]> regionPerimeters)
        {
            RegionPerimeters = regionPerimeters;
        }

        public IReadOnlyList<Point[]> RegionPerimeters { get; }

        public static GrainPathInputData GenerateInput(Rectangle particleBounds, NewGrain newGrain)
        {
            // Subtracting the particle's top-left corner makes the coordinates local: with
            // particle bounds at (100, 50), a point at (103, 52) becomes (3, 2).
            return new GrainPathInputData(newGrain.Regions
                                                  .Select(r => r.Perimeter.Select(p => new Point(p.X - particleBounds.X, p.Y - particleBounds.Y)).ToArray())
                                                  .ToList());
        }
    }

    public interface IGrainPathCalculator
    {
        /// <summary>
        /// An SVG path of the grain: one closed sub-path per region outline.
        /// </summary>
        string GeneratePath(GrainPathInputData inputData);
    }

    public class GrainPathCalculator : IGrainPathCalculator
    {
        public string GeneratePath(GrainPathInputData inputData)
        {
            var path = new StringBuilder();
            // Skipping empty outlines keeps perimeter[0] below from being read on an empty array.
            foreach (var perimeter in inputData.RegionPerimeters.Where(p => p.Length > 0))
            {
                // The points (0,0), (4,0), (4,3) give "M0 0L4 0L4 3Z". The commands are written
                // without separators between them.
                path.Append($"M{perimeter[0].X} {perimeter[0].Y}");
                foreach (var point in perimeter.Skip(1))
                {
                    path.Append($"L{point.X} {point.Y}");
                }

                path.Append("Z");
            }

            return path.ToString();
        }
    }
}
