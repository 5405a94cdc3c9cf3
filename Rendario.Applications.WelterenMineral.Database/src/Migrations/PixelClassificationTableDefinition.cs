/*
 * Rebuilds the PixelClassifications table under a new definition, but only while that table holds
 * no rows. Up runs inside the migrator's connection callback. A count query decides whether to go
 * on, and then the four statements in the array run in order on a single command. SQLite cannot
 * change keys or constraints in place, so the table is recreated under a temporary name, filled
 * from the old one, the old one is dropped and the new one is renamed.
 */
using System;
using System.Data;
using System.Data.SQLite;
using FluentMigrator;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
  [Migration(202012241000)]
  public class PixelClassificationTableDefinition : MreMigration
  {
    /// <summary>
    /// Order matters: create, copy, drop, rename. The copy uses SELECT *, so the old table's
    /// columns must match the new ones in number and order.
    /// </summary>
    private static readonly string[] pixelClassificationsSql = new[]
    {

"CREATE TABLE 'PixelClassifications_1' \r\n('Id' UNIQUEIDENTIFIER NOT NULL,\r\n'AnalysisConfidence' NUMERIC,\r\n'CountRate' NUMERIC NOT NULL,\r\n'CompositionStore' TEXT,\r\n'DominantCompositionalRangeId' UNIQUEIDENTIFIER NOT NULL,\r\n'AreaMicronSq' NUMERIC NOT NULL,\r\n'GlobalPositionX' INTEGER NOT NULL,\r\n'GlobalPositionY' INTEGER NOT NULL,\r\n'GlobalRepresentedRegionBounds_MinX' INTEGER NOT NULL,\r\n'GlobalRepresentedRegionBounds_MaxX' INTEGER NOT NULL,\r\n'GlobalRepresentedRegionBounds_MinY' INTEGER NOT NULL,\r\n'GlobalRepresentedRegionBounds_MaxY' INTEGER NOT NULL,\r\nCONSTRAINT 'PK_PixelClassifications' PRIMARY KEY('Id'),\r\nFOREIGN KEY('Id') REFERENCES 'MeasuredPoints'('Id'),\r\nFOREIGN KEY('DominantCompositionalRangeId') REFERENCES 'SolidSolutionCompositionalRange'('Id'))\r\nWITHOUT ROWID;",

"INSERT INTO PixelClassifications_1 SELECT * FROM PixelClassifications;",

"DROP TABLE PixelClassifications;",

"ALTER TABLE PixelClassifications_1 RENAME TO PixelClassifications;"
    };


    public override void Up()
    {
      Execute.WithConnection(
        (c, t) =>
        {
          // Any row at all stops the migration, so the copy step only ever copies an empty table.
          if (DoesDatabaseContainClassifiedData(c, t))
            return;
          ConvertPixelClassificationTableDefinition(c, t);
        });
    }

    private void ConvertPixelClassificationTableDefinition(IDbConnection c, IDbTransaction t)
    {
      using (var cmd = c.CreateCommand())
      {
        foreach (var s in pixelClassificationsSql)
        {
          cmd.Transaction = t;
          cmd.CommandText = s;

          cmd.ExecuteNonQuery();
        }
      }
    }

    private bool DoesDatabaseContainClassifiedData(IDbConnection c, IDbTransaction t)
    {
      using (var cmd = c.CreateCommand())
      {
        cmd.CommandText = "SELECT COUNT(ID) FROM PixelClassifications";
        if ((long)cmd.ExecuteScalar() is long count && count > 0)
          return true;
      }

      return false;
    }

    public override void Down() => throw new NotImplementedException();
  }
}
