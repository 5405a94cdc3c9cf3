/*
 * Tests the mineral reference editor's business layer against a database created in a unique temp
 * folder for each test. VerbsMre.Open creates the database from the reference data when the file
 * is missing. Changes made through its services are persisted by SaveChanges, and the tests check
 * them by opening the file again. Some tests instead run the editor verbs through Program.Main and
 * check the exit code, 0 on success and 1 on refusal, before reading the result. Dispose releases
 * database locks and SQLite pools so the folder can be deleted.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Windows.Media;
using Host;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Mre.Business.Factory;
using Rendario.Mre.Exceptions;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Jobs of the mineral reference editor's business (011) on databases made in a temp folder.
    /// </summary>
    public class MreTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "mretests-" + Guid.NewGuid().ToString("N"));
        private readonly string _db;

        public MreTests()
        {
            Directory.CreateDirectory(_dir);
            _db = Path.Combine(_dir, "mre.db");
        }

        public void Dispose()
        {
            XRayDbContextFactory.ReleaseXrayDatabaseLocks();
            SQLiteConnection.ClearAllPools();
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        /// <summary>
        /// Every category these tests create gets this colour.
        /// </summary>
        private static readonly Color Red = Color.FromRgb(0xFF, 0, 0);

        /// <summary>
        /// Class, group and mineral categories, then the mineral with its variety and chemistry.
        /// </summary>
        private static Mineral AddMineral(MreBusiness mre, string name, params (string Element, float Percent)[] chemistry)
        {
            // The levels are used by index: 0 class, 1 group, 2 mineral, 3 variety.
            var levels = mre.MineralGrouping.GetGroupingLevels();
            // The class is a root category, so it has no parent.
            var danaClass = mre.MineralGrouping.CreateDanaCategory("Sulphides", levels[0], null, Red);
            var group = mre.MineralGrouping.CreateDanaCategory("Pyrite group", levels[1], danaClass, Red);
            var danaMineral = mre.MineralGrouping.CreateDanaCategory(name, levels[2], group, Red);
            // The variety created next carries the mineral, so the mineral's full name comes from
            // the variety's category path.
            var mineral = mre.Mineral.CreateMineral();
            mre.MineralGrouping.CreateDanaVariety(name, levels[3], danaMineral, Red, mineral);
            foreach (var component in chemistry)
            {
                // With no components given, the mineral's percentages sum to 0, which the
                // invalid-save test relies on.
                mre.MineralComponent.AddComponent(mineral, component.Element, component.Percent);
            }
            return mineral;
        }

        [Fact]
        public void Open_CreatesTheDatabaseFromTheReferenceAndOffersItsConfigurations()
        {
            using (var mre = VerbsMre.Open(_db))
            {
                Assert.True(File.Exists(_db));
                // The reference minerals the reference data holds.
                Assert.Equal(new[] { "Quartz", "Calcite", "Hematite" }, mre.Mineral.GetAll().Select(m => m.Name));
                var service = (ISemConfigurationService)mre.GetService(typeof(ISemConfigurationService));
                Assert.NotEmpty(service.SupportedConfigurations());
                // Opening and creating the database leaves no pending changes.
                Assert.False(mre.HasChanges());
            }
        }

        [Fact]
        public void AddRenameAndListMinerals_AreStored()
        {
            using (var mre = VerbsMre.Open(_db))
            {
                AddMineral(mre, "Pyrite", ("Fe", 46.5f), ("S", 53.5f));
                mre.SaveChanges();
            }
            using (var mre = VerbsMre.Open(_db))
            {
                // The added mineral comes after the three reference minerals.
                var mineral = mre.Mineral.GetAll().Last();
                Assert.Equal("Pyrite", mineral.Name);
                // 46.5 + 53.5 = 100, compared to three decimals.
                Assert.Equal(100.0, mineral.ListComponents.Sum(c => c.Percentage.Value), 3);
                // Only the variety is renamed; the mineral level stays Pyrite, as the full name
                // below shows.
                mineral.DanaVarietyCategory.Name = "Bravoite";
                mre.SaveChanges();
            }
            using (var mre = VerbsMre.Open(_db))
            {
                Assert.Equal("Sulphides | Pyrite group | Pyrite | Bravoite", mre.Mineral.GetAll().Last().DanaVarietyCategory.FullName);
            }
        }

        [Fact]
        public void CategoryHierarchyAndColours_MoveRenumbersAndColourIsStored()
        {
            using (var mre = VerbsMre.Open(_db))
            {
                AddMineral(mre, "Pyrite", ("Fe", 46.5f), ("S", 53.5f));
                var group = mre.MineralGrouping.GetDisplayDanaGroups().Single(g => g.Name == "Pyrite group");
                var corundum = mre.MineralGrouping.CreateDanaCategory("Corundum", mre.MineralGrouping.GetGroupingLevels()[2], group, Red);
                // The check ignores case: lowercase corundum finds the new Corundum.
                Assert.True(mre.MineralGrouping.DanaNameAlreadyExists("corundum", group));
                mre.MineralGrouping.MoveToIndex(corundum, group.SubCategories.Single(c => c.Name == "Pyrite"), true);
                corundum.SetColor(mre.CategoryPalette.GetDefaultPalette(), Color.FromRgb(0x0F, 0x52, 0xBA));
                mre.SaveChanges();
            }
            using (var mre = VerbsMre.Open(_db))
            {
                var minerals = mre.MineralGrouping.GetDanaLevelOrderedByPosition(2).Where(c => c.CategoryParent.Name == "Pyrite group").ToList();
                Assert.Equal(new[] { "Corundum", "Pyrite" }, minerals.Select(c => c.Name));
                // After the move Pyrite's variety id is its own category id plus .01, so ids
                // follow the new positions.
                Assert.Equal(minerals[1].CategoryId + ".01", minerals[1].SubCategories.Single().CategoryId);
                Assert.Equal(Color.FromRgb(0x0F, 0x52, 0xBA), minerals[0].GetColor(mre.CategoryPalette.GetDefaultPalette()));
                // Only categories holding minerals are displayed.
                Assert.Equal(new[] { "Quartz", "Calcite", "Hematite", "Pyrite" }, mre.MineralGrouping.GetDisplayDanaMinerals().Select(c => c.Name));
            }
        }

        [Fact]
        public void SolidSolution_IsStoredWithItsEndMembers()
        {
            using (var mre = VerbsMre.Open(_db))
            {
                var pyrite = AddMineral(mre, "Pyrite", ("Fe", 46.5f), ("S", 53.5f));
                // The solid solution is placed in pyrite's group with pyrite as its only end
                // member.
                var solidSolution = new SolidSolution("Pyrite-Cattierite", pyrite.DanaGroupCategory);
                solidSolution.ListEndMembers.Add(pyrite);
                mre.SolidSolution.CreateSolidSolution(solidSolution, mre.CategoryPalette.GetDefaultPalette());
                mre.SaveChanges();
            }
            using (var mre = VerbsMre.Open(_db))
            {
                // Names are found regardless of case.
                Assert.True(mre.SolidSolution.NameExists("pyrite-cattierite"));
                Assert.Equal("Pyrite-Cattierite", mre.Mineral.GetAll().Single(m => m.Name == "Pyrite").ListSolidSolutions.Single().Name);
            }
        }

        [Fact]
        public void SolidSolution_IsEditedThroughTheEditorsUpdate()
        {
            // The arguments are the database, the name, the category path and the end members.
            Assert.Equal(0, Program.Main(new[] { "mre-add-solid-solution", _db, "Qz-Hm", "Oxides | Hematite group", "Quartz", "Hematite" }));

            // The edit renames the solid solution, reduces its members to Hematite and turns off
            // its series flag.
            Assert.Equal(0, Program.Main(new[] { "mre-edit-solid-solution", _db, "Qz-Hm", "--name", "Hematite-Quartz", "--members", "Hematite", "--series", "false" }));

            using (var mre = VerbsMre.Open(_db))
            {
                var solidSolution = mre.SolidSolution.GetAll().Single(s => s.Name == "Hematite-Quartz");
                Assert.False(solidSolution.Series);
                Assert.Equal(new[] { "Hematite" }, solidSolution.ListEndMembers.Select(m => m.Name));
                // The old name no longer exists after the rename.
                Assert.False(mre.SolidSolution.NameExists("Qz-Hm"));
            }
        }

        [Fact]
        public void SolidSolution_EditRefusesANameInUseOrNone()
        {
            Assert.Equal(0, Program.Main(new[] { "mre-add-solid-solution", _db, "Qz-Hm", "Oxides | Hematite group", "Quartz", "Hematite" }));

            // quartz clashes with the existing Quartz solid solution regardless of case, and an
            // empty name is refused too; both exit with 1.
            Assert.Equal(1, Program.Main(new[] { "mre-edit-solid-solution", _db, "Qz-Hm", "--name", "quartz" }));
            Assert.Equal(1, Program.Main(new[] { "mre-edit-solid-solution", _db, "Qz-Hm", "--name", "" }));

            using (var mre = VerbsMre.Open(_db))
            {
                // Only the existing Quartz entry and the unchanged Qz-Hm remain, so neither
                // refused edit was stored.
                Assert.Equal(new[] { "Quartz", "Qz-Hm" }, mre.SolidSolution.GetAll().Select(s => s.Name).Where(n => n.ToLowerInvariant() == "quartz" || n == "" || n == "Qz-Hm"));
            }
        }

        [Fact]
        public void SolidSolution_IsDeletedWithItsLinksAndRanges()
        {
            Assert.Equal(0, Program.Main(new[] { "mre-add-solid-solution", _db, "Qz-Hm", "Oxides | Hematite group", "Quartz", "Hematite" }));

            Assert.Equal(0, Program.Main(new[] { "mre-delete-solid-solution", _db, "Qz-Hm" }));

            using (var mre = VerbsMre.Open(_db))
            {
                Assert.False(mre.SolidSolution.NameExists("Qz-Hm"));
                // Hematite keeps only its own Hematite solid solution once Qz-Hm is gone.
                Assert.Equal(new[] { "Hematite" }, mre.Mineral.GetAll().Single(m => m.Name == "Hematite").ListSolidSolutions.Select(s => s.Name));
                // Its compositional range definition went with it: each left belongs to a solid solution.
                var context = ((IContextProvider)mre).Context;
                var solidSolutions = context.SolidSolutionsList.ToList().Select(x => x.Id).ToList();
                // Every remaining compositional range points at a solid solution that still
                // exists.
                Assert.All(context.SolidSolutionCompositionalRangeList.Select(d => d.SolidSolutionId).ToList(), id => Assert.Contains(id, solidSolutions));
            }
        }

        [Fact]
        public void RecipesAndElementSpectra_AreListedPerConfiguration()
        {
            using (var mre = VerbsMre.Open(_db))
            {
                // The reference data holds no recipes.
                Assert.Empty(mre.Recipe.GetAll());
                var configuration = mre.SystemConfiguration.SupportedConfigurations().First();
                var spectra = mre.ElementSpectrum.GetElementSpectra(configuration);
                Assert.NotEmpty(spectra);
                Assert.All(spectra, s => Assert.True(s.SystemConfig.IsIdenticalTo(configuration)));
                // The spectra come back sorted by atomic number.
                Assert.Equal(spectra.Select(s => s.AtomicNumber).OrderBy(z => z), spectra.Select(s => s.AtomicNumber));
            }
        }

        [Fact]
        public void Save_InvalidMineralWithEmptyName_ThrowsMreExceptionAndStoresNothing()
        {
            using (var mre = VerbsMre.Open(_db))
            {
                var mineral = AddMineral(mre, "");
                // The failed save throws, and the mineral's own errors report the sum that is not
                // 100%.
                var ex = Assert.Throws<MreException>(() => mre.SaveChanges());
                Assert.Contains("invalid", ex.Message);
                Assert.Contains(mineral.GetErrorsAndWarnings(), m => m.Message.Contains("should sum up to 100%"));
                // Its changes stay pending after the failed save.
                Assert.True(mre.HasChanges());
            }
            using (var mre = VerbsMre.Open(_db))
            {
                // A fresh open shows only the reference minerals, so nothing was written.
                Assert.Equal(new[] { "Quartz", "Calcite", "Hematite" }, mre.Mineral.GetAll().Select(m => m.Name));
            }
        }
    }
}
