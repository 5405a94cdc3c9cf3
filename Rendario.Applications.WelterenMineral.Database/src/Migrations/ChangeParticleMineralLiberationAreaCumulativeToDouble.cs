/*
 * Turns the LiberationAreaCumulative column of ParticleMineralProperty, which the copy step reads
 * as text, into a double by rebuilding the table. Up renames the old table and declares a new one
 * under the original name with a double column. In one callback it then copies every row across
 * while parsing the text value, drops the renamed table and rebuilds two views that read
 * ParticleMineralProperty. The three callback steps share the migration's connection and must run
 * in that order, because the copy reads the table that the drop removes.
 */
using FluentMigrator;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    [Migration(202003091253)]
    public class ChangeParticleMineralLiberationAreaCumulativeToDouble : MreMigration
    {
        /// <summary>
        /// Maps each view name to the SELECT body it is recreated with. In ParticleLiberation, a
        /// range named 'All' shows only the solid solution name; any other range is appended to it,
        /// so solid solution Garnet with range High Fe reads 'Garnet - High Fe'. ParticleCount is
        /// the constant 1, so summing it counts particles. MineralParticleLiberation joins on both
        /// ParticleId and MineralId, so each row gets the liberation values for its own mineral.
        /// </summary>
        private static readonly Dictionary<string, string> viewsToUpdate = new Dictionary<string, string>
        {
            {
                "ParticleLiberation",
                @"SELECT ps.TileSetId, ps.ParticleId,  
                pmp.CompositionalRangeId AS MineralId, 
                                CASE (sscr.Name) 
                                WHEN 'All' then 
                                ss.Name 
                                ELSE ss.Name || ' - ' || sscr.Name 
                                END as MineralName, 
                LiberationArea, LiberationAreaCumulative, LiberationPerimeter, LiberationPerimeterCumulative, ps.AreaMicronSq as ParticleArea, Weight as ParticleWeight, 1 as ParticleCount 
                FROM ParticleSize ps 
                JOIN ParticleMineralProperty pmp ON pmp.ParticleId = ps.ParticleId 
                JOIN SolidSolutionCompositionalRange sscr ON sscr.Id = pmp.CompositionalRangeId 
                JOIN SolidSolutionCompositionalRangeDefinition scd ON scd.Id = sscr.SolidSolutionCompositionalRangeDefinitionId 
                JOIN SolidSolution ss ON ss.Id = scd.SolidSolutionId"
            },
            {
                "MineralParticleLiberation",
                @"SELECT cmpm.TileSetId, cmpm.ParticleId, cmpm.MineralId, cmpm.MineralName, LiberationArea, LiberationAreaCumulative, LiberationPerimeter, LiberationPerimeterCumulative, cmpm.MinParticleArea, cmpm.MinParticleWeight 
                FROM ColorModalParticleMass cmpm 
                JOIN ParticleMineralProperty pmp ON pmp.ParticleId = cmpm.ParticleId and pmp.CompositionalRangeId = cmpm.MineralId"
            }
        };

        public override void Up()
        {
            // Backup the existing ParticleMineralProperty table
            Rename.Table("ParticleMineralProperty").To("old_ParticleMineralProperty");

            // create table with new field type for LiberationAreaCumulative
            var createM = MreCreate.MreTable("ParticleMineralProperty");

            // Id and ParticleId are both marked PrimaryKey, so the key is the pair. Copied rows
            // keep both values, so a pair repeated in the old rows would make an insert fail.
            createM.WithColumn("Id").AsGuid().PrimaryKey();
            createM.WithColumn("ParticleId").AsGuid().PrimaryKey();
            createM.SQLiteForeignKey("fk_Particles", "Particles", "Id")
                              .OnDeleteOrUpdate(Rule.Cascade);
            createM.WithColumn("CompositionalRangeId").AsGuid();
            createM.SQLiteForeignKey("fk_SolidSolutionCompositionalRange", "SolidSolutionCompositionalRange", "Id")
                              .OnDeleteOrUpdate(Rule.Cascade);
            createM.WithColumn("LiberationArea").AsDouble();
            // This is the only column whose type changes. The new table takes the original name,
            // so later queries and the rebuilt views resolve to it.
            createM.WithColumn("LiberationAreaCumulative").AsDouble();
            createM.WithColumn("LiberationPerimeter").AsDouble();
            createM.WithColumn("LiberationPerimeterCumulative").AsDouble();

            // The callback runs after the rename and create expressions, inside the migration's
            // transaction t, so the renamed old table and the empty new one both exist when
            // copying starts.
            Execute.WithConnection((c, t) =>
            {
                CopyAndUpdateParticleMineralProperties(c, t);
                DropOldTable(c, t);
                UpdateExistingViews(c, t);
            });
        }

        /// <summary>
        /// Streams every row of old_ParticleMineralProperty through a reader and inserts each one
        /// into the new table with a single reused parameterized command, all in transaction t.
        /// </summary>
        private static void CopyAndUpdateParticleMineralProperties(IDbConnection c, IDbTransaction t)
        {
            // get all the existing rows
            using (var command = c.CreateCommand())
            {
                command.Transaction = t;
                command.CommandText = "SELECT Id, ParticleId, CompositionalRangeId, LiberationArea, LiberationAreaCumulative, LiberationPerimeter, LiberationPerimeterCumulative from old_ParticleMineralProperty;";

                // insert into new table, store liberationAreaCumulative, but convert to double
                using (var insert = c.CreateCommand())
                {
                    insert.Transaction = t;
                    insert.CommandText = "INSERT INTO ParticleMineralProperty (Id, ParticleId, CompositionalRangeId, LiberationArea, LiberationAreaCumulative, LiberationPerimeter, LiberationPerimeterCumulative) VALUES(@c1, @c2, @c3, @c4, @c5, @c6, @c7)";
                    using (var rdr = command.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            var id = rdr.GetGuid(0);
                            var particleId = rdr.GetGuid(1);
                            var compositionalRangeId = rdr.GetGuid(2);
                            var liberationArea = rdr.GetDouble(3);
                            // Column 4 is read as a string, which is why it has to be parsed
                            // before it can be stored as a double.
                            var liberationAreaCumulativeString = rdr.GetString(4);
                            var liberationPerimeter = rdr.GetDouble(5);
                            var liberationPerimeterCumulative = rdr.GetDouble(6);

                            // TryParse uses the invariant culture, so the old rows are read with a
                            // '.' decimal separator whatever the machine's culture is.
                            if (!double.TryParse(liberationAreaCumulativeString, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double liberationAreaCumulative))
                            {
                                // Text that does not parse becomes 0 instead of stopping the
                                // migration. For example, "1,234.5" gives 1234.5 because thousands
                                // separators are allowed, while "abc" gives 0.
                                liberationAreaCumulative = 0;
                            }

                            // Parameters are cleared and added again for every row on the same
                            // command, so each row binds only its own values.
                            insert.Parameters.Clear();
                            insert.Parameters.Add(new SQLiteParameter("@c1", DbType.Guid) { Value = id });
                            insert.Parameters.Add(new SQLiteParameter("@c2", DbType.Guid) { Value = particleId });
                            insert.Parameters.Add(new SQLiteParameter("@c3", DbType.Guid) { Value = compositionalRangeId });
                            insert.Parameters.Add(new SQLiteParameter("@c4", DbType.Double) { Value = liberationArea });
                            insert.Parameters.Add(new SQLiteParameter("@c5", DbType.Double) { Value = liberationAreaCumulative });
                            insert.Parameters.Add(new SQLiteParameter("@c6", DbType.Double) { Value = liberationPerimeter });
                            insert.Parameters.Add(new SQLiteParameter("@c7", DbType.Double) { Value = liberationPerimeterCumulative });

                            insert.ExecuteNonQuery();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Drops and recreates each view in viewsToUpdate on the given connection, using one
        /// command for both statements; each view must already exist, or DROP VIEW fails.
        /// </summary>
        private static void UpdateExistingViews(IDbConnection c, IDbTransaction t)
        {
            foreach (var kvp in viewsToUpdate)
            {
                var viewName = kvp.Key;
                var deleteViewSql = $"DROP VIEW {viewName}";
                var createViewSql = $"CREATE VIEW {viewName} AS {kvp.Value}";

                using (var command = c.CreateCommand())
                {
                   
                    command.CommandText = deleteViewSql;
                    command.ExecuteNonQuery();
                                        
                    command.CommandText = createViewSql;
                    command.ExecuteNonQuery();                                        
                }
            }
        }

        /// <summary>
        /// Must run only after the copy has read every row, because this table is the copy's
        /// source.
        /// </summary>
        private static void DropOldTable(IDbConnection c, IDbTransaction t)
        {
            using (var command = c.CreateCommand())
            {
                command.Transaction = t;
                command.CommandText = $"DROP TABLE old_ParticleMineralProperty";
                command.ExecuteNonQuery();
            }
        }

        public override void Down()
        {
            throw new NotImplementedException();
        }
    }
}
