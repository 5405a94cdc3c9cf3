/*
 * Loads mineral, particle, grain and grouping data for reporting from the database, mixing raw SQL
 * run on the context's shared IDbConnection with entity-set queries on the context. The
 * constructor builds the compositional-range-to-mineral lookup first and then the secondary lists,
 * which depend on that lookup; both are exposed read-only afterwards. ReadParticles runs three
 * passes in order: particles for a tileset, then grains attached to those particles, then
 * associations attached to those grains. Every raw query goes through ReadDatabase, which opens
 * the connection only if it is closed and closes it again only in that case.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;
using Rendario.Applications.WelterenMineral.Report.Query.Common;
using Welteren.Report.Query.Common.ReportingTypes;
using SecondaryList = Welteren.Report.Query.Common.ReportingTypes.SecondaryList;

namespace Welteren.Report.Query.Common.GroupFilteringHelpers
{
    public class ReportingDatabaseFactory :
        IReportingDatabaseFactory
    {
        private readonly IDbConnection _dbConnection;
        private readonly IXRayDbContext _context;
        private readonly Dictionary<CompositionalRangeId, IReportingMineral> _mineralIdToMineral;
        private readonly List<ISecondaryList> _secondaryLists;

        public ReportingDatabaseFactory( IXRayDbContext context )
        {
            _context = context;
            _dbConnection = _context.DbConnection;
            // Must run after _dbConnection is set and before ReadSecondaryLists, which reads
            // _mineralIdToMineral to fill and filter the secondary list entries.
            _mineralIdToMineral = BuildMineralIdLookupTable();
            _secondaryLists = ReadSecondaryLists();
        }

        public IReadOnlyDictionary<CompositionalRangeId, IReportingMineral> MineralIdToMineral
        {
            get { return _mineralIdToMineral; }
        }

        public IReadOnlyList<ISecondaryList> SecondaryLists
        {
            get
            {
                return _secondaryLists;
            }
        }


        public List<IParticleInfo> ReadParticles(Guid tilesetId, int maxParticles = int.MaxValue)
        {
            // Each pass relies on the one before it. Grains whose particle was not loaded are
            // dropped, and associations are attached only to grains that were kept. An association
            // may still name a partner grain id that was never loaded.
            var particleIdToParticle = BuildParticles(tilesetId, maxParticles);
            var grainLut = PopulateGrainsInParticles(particleIdToParticle);
            AssignGrainAssociations(_dbConnection, grainLut);

            return particleIdToParticle.Values.ToList();
        }

        private List<ISecondaryList> ReadSecondaryLists()
        {
            var secondaryLists = BuildSecondaryLists(_mineralIdToMineral);
            // The ungrouped list, with one entry per mineral, is appended after all lists read
            // from the database.
            secondaryLists.Add(CreateMineralBasedSecondaryList(_mineralIdToMineral));
            return secondaryLists;
        }

        /// <summary>
        /// Creates a closed solid solution per compositional range where each SecondaryListEntry 
        /// has the same name as the compositional range and contains that compositional range.
        /// </summary>
        /// <param name="mineralIdToMineral">A dictionary from compositional range to mineral</param>
        /// <returns>A new closed secondary list</returns>
        public static ISecondaryList CreateMineralBasedSecondaryList(
            IReadOnlyDictionary<CompositionalRangeId, IReportingMineral> mineralIdToMineral)
        {
            var minretList = new SecondaryList(SecondaryListId.DefaultIdForUngroupedSecondaryList,
                SecondaryListId.DefaultNameForUngroupedSecondaryList);

            foreach (var kvp in mineralIdToMineral)
            {
                // Entry ids reuse the compositional range's Guid, so there is exactly one entry
                // per mineral in the lookup, and each entry holds only that mineral.
                var id = SecondaryListEntryId.Create(kvp.Key.AsGuid);
                var entry = new SecondaryListEntry(id, kvp.Value.Name);
                entry.CompositionalRangesInEntry.Add(kvp.Key, kvp.Value);
                minretList.ReportingGroups[entry.Id] = entry;
            }
            return minretList;
        }

        private Dictionary<CompositionalRangeId, IReportingMineral> BuildMineralIdLookupTable()
        {
            var minerals = new Dictionary<CompositionalRangeId, IReportingMineral>();

            // Columns are read as 0 id, 1 name and 2 density. If a mineral id appears in more than
            // one row, only the first row is kept.
            ReadDatabase(_dbConnection, RawSql.GetMineralDensities, reader =>
            {
                var mineralId = CompositionalRangeId.Create(reader.GetGuid(0));
                var mineralDensity = Densitygcm3.Create(reader.GetDouble(2));
                var mineralName = reader.GetString(1);
                if (!minerals.ContainsKey(mineralId))
                {
                    minerals.Add(mineralId, new MineralInfo(mineralId, mineralName, mineralDensity));
                }
            });

            // The unclassified range is added from a separate density query only when the mineral
            // query did not return it, and the inner check keeps the first row if that query
            // returns several. If it returns no rows, there is no unclassified mineral, and any
            // grain that references it makes PopulateGrainsInParticles throw.
            var unclassifiedName = SolidSolutionCompositionalRangeId.Unclassified.SolidSolutionName.AsString;
            if (!minerals.ContainsKey(CompositionalRangeId.UnclassifiedId))
            {
                ReadDatabase(_dbConnection, RawSql.GetUnclassifiedDensity, reader =>
                {
                    var mineralDensity = Densitygcm3.Create(reader.GetDouble(0));

                    if (!minerals.ContainsKey(CompositionalRangeId.UnclassifiedId))
                    {
                        minerals.Add(CompositionalRangeId.UnclassifiedId,
                            new MineralInfo(CompositionalRangeId.UnclassifiedId, unclassifiedName, mineralDensity));
                    }
                });
            }

            return minerals;
        }

        private Dictionary<ParticleId, IParticleInfo> BuildParticles(Guid tilesetId, int maxParticles)
        {
            var particles = new Dictionary<ParticleId, IParticleInfo>();
            int particlesRead = 0;
            // Columns are read as 0 id, 1 area, 2 perimeter, 3 density and 4 weight. maxParticles
            // goes into the SQL and is also enforced here. Returning false ends the read early.
            ReadDatabase(_dbConnection, RawSql.GetAllParticlesForTileset(tilesetId, maxParticles), reader =>
            {
                var id = ParticleId.Create(reader.GetGuid(0));
                var area = AreaMicronsSquared.Create(reader.GetDouble(1));
                var weight = WeightGrams.Create(reader.GetDouble(4));
                var density = Densitygcm3.Create(reader.GetDouble(3));
                var perimeter = LengthMicrons.Create(reader.GetDouble(2));

                // Background rows are skipped before counting, so they do not use up the
                // maxParticles budget.
                if (id == ParticleId.BackgroundId)
                {
                    return true;
                }

                // particlesRead++ yields the count before incrementing. With maxParticles 2, the
                // first two particles get 0 and 1 and are added, and the third row gets 2, which
                // is >= 2 and stops the read. With maxParticles 0, nothing is added.
                var newParticles = particlesRead++;
                if (newParticles >= maxParticles) return false;

                // A particle id repeated in the results makes Add throw ArgumentException.
                particles.Add(id,
                    new ParticleInfo(id, area, perimeter, density, weight));
                return true;
            });
            return particles;
        }

        private Dictionary<GrainId, IClassificationGrain> PopulateGrainsInParticles(
            Dictionary<ParticleId, IParticleInfo> particleIdToParticle)
        {
            var grainLut = new Dictionary<GrainId, IClassificationGrain>();
            // GetAllGrains takes no tileset, so keeping only this tileset's grains depends on the
            // particle-membership check below.
            ReadDatabase(_dbConnection, RawSql.GetAllGrains, reader =>
            {
                var grainId = GrainId.Create(reader.GetGuid(0));
                var mineralId = CompositionalRangeId.Create(reader.GetGuid(1));
                var area = AreaMicronsSquared.Create(reader.GetDouble(2));
                var perimeter = LengthMicrons.Create(reader.GetDouble(3));
                var particleId = ParticleId.Create(reader.GetGuid(4));

                if (grainId.AsGuid == Grain.BackgroundGrainId)
                {
                    return;
                }

                // Grains of particles that were not loaded, for example those past the
                // maxParticles limit, are dropped here.
                if (!particleIdToParticle.ContainsKey(particleId))
                {
                    return;
                }

                IReportingMineral mineral;
                // An unknown mineral id aborts the whole read with KeyNotFoundException rather
                // than being skipped, unlike the missing-particle case above.
                if (MineralIdToMineral.ContainsKey(mineralId))
                {
                    mineral = MineralIdToMineral[mineralId];
                }
                else
                {
                    throw new System.Collections.Generic.KeyNotFoundException(string.Format("Could not find mineral for {0}", mineralId));
                }

                var newItem = new GrainInfo(grainId, mineral, area, perimeter);
                // The same grain object goes into the flat lookup used by AssignGrainAssociations
                // and into its particle's Grains. Associations added later are therefore visible
                // through the particle.
                grainLut.Add(grainId, newItem);
                particleIdToParticle[particleId].Grains.Add(grainId, newItem);
            });
            return grainLut;
        }

        private void AssignGrainAssociations(IDbConnection dbConnection, Dictionary<GrainId, IClassificationGrain> grainLut)
        {
            ReadDatabase(dbConnection, RawSql.GetAllGrainAssociations, reader =>
            {
                var grainAId = GrainId.Create(reader.GetGuid(0));
                var grainBId = GrainId.Create(reader.GetGuid(1));
                var perimeter = LengthMicrons.Create(reader.GetDouble(2));
                IClassificationGrain grainA;
                // Only grain A is looked up. An association whose first grain was not loaded is
                // dropped, while grain B is stored by id only and need not be loaded.
                if (!grainLut.TryGetValue(grainAId, out grainA))
                {
                    return;
                }
                grainA.AddGrainAssociations(new GrainAssociationInfo(grainBId, perimeter));
            });
        }

        private List<ISecondaryList> BuildSecondaryLists(Dictionary<CompositionalRangeId, IReportingMineral> mineralIdToMineral)
        {
            // Order matters: an entry needs its parent list to exist already, and the mineral pass
            // indexes both the list and the entry, so a missing one throws KeyNotFoundException.
            var secondaryLists = ReadTopLevelSecondaryListTables(_context);
            ReadSecondaryListEntriesForAllSecodaryLists(_context, secondaryLists);
            ReadMineralsWithinSecondaryListEntries(_context, mineralIdToMineral, secondaryLists);
            // strip out secondary list entries that have no minerals in them
            // this means that there were ids in mineralIdToMineral that do not exist in the db.
            StripOutUnusedSecondaryListEntries(secondaryLists);
            return secondaryLists.Values.Cast<ISecondaryList>().ToList();
        }

        private static void StripOutUnusedSecondaryListEntries(Dictionary<SecondaryListId, SecondaryList> secondaryLists)
        {
            foreach (var secondaryList in secondaryLists)
            {
                var secondaryListValue = secondaryList.Value;
                var toStrip = secondaryListValue.ReportingGroups
                    .Where(rg => !rg.Value.CompositionalRangesInEntry.Any()).Select(o => o.Key);
                // ToList materialises the keys first, because removing from ReportingGroups while
                // the lazy query is still enumerating it would throw InvalidOperationException.
                toStrip.ToList().ForEach(o => secondaryListValue.ReportingGroups.Remove(o));
            }
        }

        private static void ReadMineralsWithinSecondaryListEntries(IXRayDbContext context,
            Dictionary<CompositionalRangeId, IReportingMineral> mineralIdToMineral, Dictionary<SecondaryListId, SecondaryList> secondaryLists)
        {
            // Include loads each entry's ReportingGroup, so its ReportingSecondaryListId is
            // available inside the loop. Entries whose compositional range is not in the mineral
            // lookup are ignored, which can leave groups empty for the strip step.
            foreach (var rge in context.ReportingGroupEntries.Include(o => o.ReportingGroup).ToList())
            {
                var compoRangeId = CompositionalRangeId.Create(rge.SolidSolutionCompositionalRangeId);
                IReportingMineral mineral;
                if (mineralIdToMineral.TryGetValue(compoRangeId, out mineral))
                {
                    var reportingGroupId = SecondaryListEntryId.Create(rge.ReportingGroupId);
                    var secondaryListId = SecondaryListId.Create(rge.ReportingGroup.ReportingSecondaryListId);
                    secondaryLists[secondaryListId].ReportingGroups[reportingGroupId].CompositionalRangesInEntry.Add(compoRangeId, mineral);
                }
            }
        }

        private static void ReadSecondaryListEntriesForAllSecodaryLists(IXRayDbContext context, Dictionary<SecondaryListId, SecondaryList> secondaryLists)
        {
            foreach (ReportingGroup o in context.ReportingGroups.ToList())
            {
                var reportingGroupId = SecondaryListEntryId.Create(o.Id);
                var secondaryListId = SecondaryListId.Create(o.ReportingSecondaryListId);
                var name = o.DisplayName;
                var reportingGroup = new SecondaryListEntry(reportingGroupId, name);
                SecondaryList secondaryList;
                // A group pointing to a list that was not read in the previous step stops the
                // whole load.
                if (!secondaryLists.TryGetValue(secondaryListId, out secondaryList))
                {
                    throw new KeyNotFoundException("Datrabase weirdness");
                }
                // Indexer assignment means a repeated group id replaces the earlier entry instead
                // of throwing.
                secondaryList.ReportingGroups[reportingGroupId] = reportingGroup;
            }
        }

        private static Dictionary<SecondaryListId, SecondaryList> ReadTopLevelSecondaryListTables(IXRayDbContext context)
        {
            var secondaryLists = new Dictionary<SecondaryListId, SecondaryList>();
            foreach (var o in context.SecondaryLists.ToList())
            {
                var secondaryListId = SecondaryListId.Create(o.Id);
                var name = o.DisplayName;
                var secondaryList = new SecondaryList(secondaryListId, name);
                secondaryLists.Add(secondaryListId, secondaryList);
            }
            return secondaryLists;
        }

        private static void ReadDatabase(IDbConnection dbConnection, string sql,
            Func<IDataReader, bool> parseData)
        {
            using (new OpenConnectionAndCloseUponDispose(dbConnection))
            {
                using (var command = dbConnection.CreateCommand())
                {
                    command.CommandText = sql;

                    using (var dataReader = command.ExecuteReader())
                    {
                        while (dataReader.Read())
                        {
                            var keepReading = parseData(dataReader);
                            if (!keepReading)
                            {
                                // Returning here still disposes the reader and command, and closes
                                // the connection if this call opened it.
                                return;
                            }
                        }
                    }
                }
            }
        }

        private static void ReadDatabase(IDbConnection dbConnection, string sql, Action<IDataReader> parseData)
        {
            // Wraps a callback that always reads to the end so that it returns true for every row.
            ReadDatabase(dbConnection, sql, dataReader =>
            {
                parseData(dataReader);
                return true;
            });
        }

        /// <summary>
        /// Closes the connection on dispose only if it was Closed at construction. A connection the
        /// caller already had open stays open across each query, and any state other than Closed is
        /// left as it is.
        /// </summary>
        private sealed class OpenConnectionAndCloseUponDispose : IDisposable
        {
            private readonly bool _needsClose;
            private readonly IDbConnection _dbConnection;

            public OpenConnectionAndCloseUponDispose(IDbConnection dbConnection)
            {
                _dbConnection = dbConnection;
                if (_dbConnection.State == ConnectionState.Closed)
                {
                    _needsClose = true;
                    _dbConnection.Open();
                }
            }

            public void Dispose()
            {
                if (_needsClose)
                {
                    _dbConnection.Close();
                }
            }
        }
    }
}
