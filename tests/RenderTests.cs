using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>Part 023: result pyramids rendered from a classified measurement.</summary>
    public class RenderTests
    {
        [Fact]
        public void ClassifiedPointsRenderOnePyramidPerMineralAndTheCountRatesBetweenMinAndMax()
        {
            var folder = Path.Combine(Path.GetTempPath(), "render-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var (code, output) = WebTestUtils.Host("render-results", Path.Combine(folder, "m.db"), Path.Combine(folder, "images"), "64", "48",
                "0,0,16,16=Quartz:100:0.9", "16,0,16,16=Pyrite:50:0.5", "0,16,8,8=Quartz:150:0");

            Assert.Equal(0, code);
            var lines = output.Split('\n').Select(l => l.Trim()).ToList();
            // 100 lies half way between the lowest (50, not drawn) and highest (150) count rate.
            Assert.Equal("count rate histogram: 127:1 255:1", lines[0]);
            // One pyramid per compositional range, the reference data's (Background, Calcite, Hematite, Unclassified) included.
            Assert.Equal(new[] { "Mineral_Background-Background", "Mineral_Calcite-All", "Mineral_Hematite-All", "Mineral_Pyrite-All", "Mineral_Quartz-All", "Mineral_Unclassified-All", "Texture CountRate", "Texture SpectralMatch", "Unclassified" },
                lines.Skip(1).Where(l => l.Length > 0).Select(l => Path.GetFileName(l.Substring(0, l.IndexOf(':')))).ToArray());
        }
    }
}
