/*
 * Adds the TileSetIdLookup table, which maps an ExternalId key to a required TileSet_Id. It then
 * seeds the table so that every tile set already in TileSets maps to its own Id.
 */
using FluentMigrator;
using System;
using System.Data;
using System.Diagnostics.CodeAnalysis;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    [Migration(202003091413)]
    public class AddTileSetIdLookup : MreMigration
    {
        private const string TileSetsTable = "TileSets";
        private const string TileSetIdLookupTable = "TileSetIdLookup";

        public override void Up()
        {   
            var createIdLookup = MreCreate.MreTable(TileSetIdLookupTable);

            createIdLookup.WithColumn("ExternalId").AsGuid().PrimaryKey();
            createIdLookup.WithColumn("TileSet_Id").AsGuid().NotNullable();
            createIdLookup.SQLiteForeignKey($"fk_{TileSetsTable}", TileSetsTable, "Id").OnDeleteOrUpdate(Rule.Cascade);

            // FluentMigrator runs the queued expressions in order, so the lookup table already
            // exists when this callback inserts into it.
            Execute.WithConnection((c, t) =>
            {
                CreateIdLookupForExistingTileSets(c, t);
            });
        }

        private void CreateIdLookupForExistingTileSets(IDbConnection c, IDbTransaction t)
        {
            using (var command = c.CreateCommand())
            {
                command.Transaction = t;
                // Both columns take the same TileSets.Id value, so an existing tile set with Id X
                // gets the row (X, X). The insert runs in the migration's transaction t.
                command.CommandText = $"INSERT INTO {TileSetIdLookupTable} (ExternalId, TileSet_Id)" +
                                      $"SELECT Id, Id FROM {TileSetsTable}";
                command.ExecuteNonQuery();
            }
        }

        public override void Down()
        {
            throw new NotImplementedException();
        }
    }
}
