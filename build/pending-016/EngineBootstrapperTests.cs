using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The engine's composition root (016 Bootstrapper) as the host builds it, run in a child
    /// process: it sets the process's Entity Framework and AutoMapper configuration once.
    /// </summary>
    public class EngineBootstrapperTests
    {
        [Fact]
        public void ContainerResolvesTheEngineServices()
        {
            var output = ReportsMeasurement.Run("engine");

            Assert.Contains("resolved IWelterenMineralAnalyser -> Rendario.XrayAnalysis.WelterenMineralAnalysis.WelterenMineralAnalyser", output);
            Assert.Contains("resolved IRecipeCopier -> Rendario.Applications.WelterenMineral.Database.Copying.RecipeCopier", output);
            Assert.Contains(output, l => l.StartsWith("resolved IDbDataInserter -> Castle.Proxies."));
        }

        [Fact]
        public void BulkInsertRunsThroughTheContainersInterceptors()
        {
            var dir = Path.Combine(Path.GetTempPath(), "enginebulk-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                File.WriteAllLines(Path.Combine(dir, "minerals.csv"), new[] { "Silicates;Quartz;Quartz;Quartz", "Carbonates;Carbonate;Calcite;Calcite" });
                File.WriteAllLines(Path.Combine(dir, "particles.csv"), new[] { "Calcite=80;Quartz=20", "Quartz=5" });

                var output = ReportsMeasurement.Run("engine-bulk", Path.Combine(dir, "config.db"), dir, "S1", Path.Combine(dir, "minerals.csv"), Path.Combine(dir, "particles.csv"));

                Assert.Contains(output, l => l.StartsWith("mineral list ") && l.EndsWith(": 2 minerals"));
                Assert.Contains(output, l => l.EndsWith(": 2 particles"));
                Assert.True(File.Exists(Path.Combine(dir, "S1.db")));
            }
            finally
            {
                try { Directory.Delete(dir, true); } catch (IOException) { }
            }
        }
    }
}
