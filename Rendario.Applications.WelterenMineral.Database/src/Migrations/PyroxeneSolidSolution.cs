/*
 * Replaces the single compositional range of the Orthopyroxene solid solution with a set of named
 * species ranges. Up first checks that the database has the expected shape and does nothing
 * otherwise. It then reads the Orthopyroxene end members with their palette colours and stores
 * their ids as the definition's vertex list. After that it inserts one range per species, each
 * carrying that species' polygon and the average end-member colour. All the write commands use the
 * connection and transaction handed in by the migrator.
 */
using FluentMigrator;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Drawing;
using System.Linq;
using Rendario.Applications.WelterenMineral.Utils;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
  [Migration(202008211127)]
  public class PyroxeneSolidSolution : MreMigration
  {
    /// <summary>
    /// Indented output, with type names written only where needed. Used to serialise the end-member
    /// id list.
    /// </summary>
    internal static readonly JsonSerializerSettings SerializerSettings = new JsonSerializerSettings
    {
      Formatting = Formatting.Indented,
      TypeNameHandling = TypeNameHandling.Auto,
    };

    #region MigrationConstants

    /// <summary>
    /// Each species is a named polygon of integer points, and the INVALID entry is flagged
    /// impossible. Every entry becomes one inserted range row, in this order.
    /// </summary>
    private readonly List<SpeciesDefinition> PyroxeneSpecies = new List<SpeciesDefinition>()
    {
      new SpeciesDefinition("Enstatite", new[]{ new Point(0, 0), new Point(5, 10), new Point(50, 10), new Point(50, 0) }),
      new SpeciesDefinition("Ferrosilite",new []{ new Point(50, 0), new Point(100, 0), new Point(95, 10), new Point(50, 10) }),
      new SpeciesDefinition("Augite", new[]{ new Point(25, 45), new Point(75, 45), new Point(85, 28), new Point(15, 28) }),
      new SpeciesDefinition("Pigeonite", new[]{ new Point(5, 10), new Point(95, 10), new Point(85, 28), new Point(15, 28) }),
      new SpeciesDefinition("Diopside", new[]{ new Point(25, 45), new Point(50, 45), new Point(50, 55), new Point(31, 55) }),
      new SpeciesDefinition("Hedenbergite", new[]{ new Point(50, 45), new Point(75, 45), new Point(69, 55), new Point(50, 55) }),
      new SpeciesDefinition("INVALID", new[]{ new Point(50, 87), new Point(31, 55), new Point(69, 55) }, impossible: true),
    };

    private const string Enstatite = "Enstatite";

    private const string Ferrosilite = "Ferrosilite";

    /// <summary>
    /// Compared against category names. The check needs an exact match, while picking end members
    /// ignores case.
    /// </summary>
    private const string Wollastonite = "Ca2Si2O6";

    private const string Orthopyroxene = "Orthopyroxene";
    #endregion

    public override void Up()
    {
      Execute.WithConnection(
        (IDbConnection c, IDbTransaction t) =>
        {
          // A failed check makes the migration a no-op rather than an error.
          if (!DoesDatabaseContainExpectedPyroxeneSolidSolution(c, t))
            return;
          WriteNewOrthoPyroxeneSpeciesRanges(c, t);
        });
    }

    /// <summary>
    /// All four checks must pass: no Clinopyroxene, exactly one Orthopyroxene, exactly one
    /// compositional range reachable from it, and end-member categories that are exactly the three
    /// expected names.
    /// </summary>
    private bool DoesDatabaseContainExpectedPyroxeneSolidSolution(IDbConnection c, IDbTransaction t)
    {
      using (var cmd = c.CreateCommand())
      {
        // ensure there is no element named 'Clinopyroxene'
        cmd.Transaction = Transaction;
        cmd.CommandText = "SELECT Count(ss.Id) From SolidSolution ss WHERE ss.Name = 'Clinopyroxene'";
        if ((long)cmd.ExecuteScalar() != 0L)
          return false;
      }

      using (var cmd = c.CreateCommand())
      {
        // Check that exactly 1 Orthopyroxene exists
        cmd.Transaction = Transaction;
        var z0 = $"SELECT COUNT(ss.Id) From SolidSolution ss WHERE ss.Name = '{Orthopyroxene}'";
        cmd.CommandText = z0;
        if ((long)cmd.ExecuteScalar() != 1L)
          return false;
      }

      using (var cmd = c.CreateCommand())
      {
        // Check that exactly 1 compositional range definition exists for Orthopyroxene
        cmd.Transaction = Transaction;
        // Counts range rows through the joins, so a definition with two ranges, or with none,
        // fails the check.
        var z1 = $"SELECT Count(ss.Id) From SolidSolution ss\r\nJOIN SolidSolutionCompositionalRangeDefinition sscrd on sscrd.SolidSolutionId = ss.Id\r\nJOIN SolidSolutionCompositionalRange sscr on sscr.SolidSolutionCompositionalRangeDefinitionId = sscrd.Id\r\nJOIN Category c on c.Id = ss.Category_Id\r\nWHERE ss.Name = '{Orthopyroxene}'\r\nORDER BY ss.Name";
        cmd.CommandText = z1;
        if ((long)cmd.ExecuteScalar() != 1L)
          return false;
      }

      using (var cmd = c.CreateCommand())
      {
        cmd.Transaction = Transaction;
        var z2 =
          $"SELECT cat.Name From SolidSolution ss\r\nJOIN SolidSolutionMinerals ssm on ssm.SolidSolution_Id = ss.Id\r\nJOIN MineralCategories mc on mc.Mineral_Id = ssm.Mineral_Id\r\nJOIN Category cat on cat.Id = mc.Category_Id\r\nWHERE ss.Name = '{Orthopyroxene}'";
        cmd.CommandText = z2;
        // Each returned name is removed once found, so a repeated name fails the lookup and a
        // missing name leaves the set non-empty. Rows Enstatite, Ferrosilite and Ca2Si2O6 pass; a
        // second Enstatite row returns false at that row.
        var hs = new HashSet<string> { Enstatite, Ferrosilite, Wollastonite };
        using (var reader = cmd.ExecuteReader())
          while (reader.Read())
          {
            var str = reader.GetString(0);
            if (!hs.Contains(str)) return false;
            hs.Remove(str);
          }

        if (hs.Any()) return false;
      }

      return true;
    }

    /// <summary>
    /// Each lookup can stop the method before anything is written. The definition update must touch
    /// exactly one row before any species range is inserted; otherwise the method returns with no
    /// ranges added.
    /// </summary>
    private void WriteNewOrthoPyroxeneSpeciesRanges(IDbConnection c, IDbTransaction t)
    {
      var ortho = GetOrthopyroxeneEndmembers(c, t);
      if (ortho == null) return;
      var vertices = GetJosnVertextStore(ortho);
      if (vertices == null) return;
      // Every inserted range gets this same colour, the rounded mean of the end-member colours.
      var averageColor = ortho.SolidSolutionAverageColour;

      var definitionId = GetOrthopyroxeneSolidSolutionCompositionalRangeDefinitionId(c, t);
      if (definitionId == Guid.Empty) return;

      using (var cmd = c.CreateCommand())
      {
        cmd.Transaction = t;
        cmd.CommandText = "UPDATE SolidSolutionCompositionalRangeDefinition SET VertexStore = @VertexStore WHERE Id=@Id";
        cmd.Parameters.Add(new SQLiteParameter("@VertexStore", DbType.String) { Value = vertices });
        cmd.Parameters.Add(new SQLiteParameter("@Id", DbType.Guid) { Value = definitionId });

        if (cmd.ExecuteNonQuery() != 1) return;
      }

      var commandText = "INSERT INTO SolidSolutionCompositionalRange (Id, SolidSolutionCompositionalRangeDefinitionId, Name, Colour, RangeStore, EntireRangeFlag, Impossible)" +
                        "VALUES (@Id, @SolutionCompositionalRangeDefinitionId, @Name, @Colour, @RangeStore, @EntireRangeFlag, @Impossible)";
      foreach (var species in PyroxeneSpecies)
      {
        // A fresh random id per species, so the inserted range ids differ on every run.
        var id = Guid.NewGuid();
        var name = species.Name;
        var colour = averageColor.ToHexString();
        var rangeStore = species.JsonEncodedVertices;
        var entireRangeFlag = species.EntireRange;
        var impossible = species.Impossible;

        using (var cmd = c.CreateCommand())
        {
          cmd.Transaction = t;
          cmd.CommandText = commandText;

          cmd.Parameters.Add(new SQLiteParameter("@Id", DbType.Guid) { Value = id });
          cmd.Parameters.Add(new SQLiteParameter("@SolutionCompositionalRangeDefinitionId", DbType.Guid) { Value = definitionId });
          cmd.Parameters.Add(new SQLiteParameter("@Name", DbType.String) { Value = name });
          cmd.Parameters.Add(new SQLiteParameter("@Colour", DbType.String) { Value = colour });
          cmd.Parameters.Add(new SQLiteParameter("@RangeStore", DbType.String) { Value = rangeStore });
          cmd.Parameters.Add(new SQLiteParameter("@EntireRangeFlag", DbType.Boolean) { Value = entireRangeFlag });
          cmd.Parameters.Add(new SQLiteParameter("@Impossible", DbType.Boolean) { Value = impossible });

          cmd.ExecuteNonQuery();
        }

      }
    }

    public override void Down() => throw new NotImplementedException();

    /// <summary>
    /// Takes the first end member matching each name, ignoring case, and serialises their ids as a
    /// JSON array in Enstatite, Ferrosilite, Ca2Si2O6 order. Returns null if any of the three is
    /// absent, which stops the write.
    /// </summary>
    private static string GetJosnVertextStore(SolidSolutionEntry pyroxene)
    {
      var ep = pyroxene.EndMembers.FirstOrDefault(n => string.Compare(n.Name, Enstatite, true) == 0);
      var fs = pyroxene.EndMembers.FirstOrDefault(n => string.Compare(n.Name, Ferrosilite, true) == 0);
      var ws = pyroxene.EndMembers.FirstOrDefault(n => string.Compare(n.Name, Wollastonite, true) == 0);
      if (ep == null || fs == null || ws == null) return null;
      return JsonConvert.SerializeObject(new List<Guid> { ep.Id, fs.Id, ws.Id }, SerializerSettings);
    }

    /// <summary>
    /// Reads only the first row. With no matching definition it returns Guid.Empty, which the
    /// caller treats as a stop.
    /// </summary>
    private static Guid GetOrthopyroxeneSolidSolutionCompositionalRangeDefinitionId(IDbConnection c, IDbTransaction t)
    {
      var sql = $"SELECT sscrd.Id From SolidSolution ss\r\nJOIN SolidSolutionCompositionalRangeDefinition sscrd on sscrd.SolidSolutionId = ss.Id\r\nWHERE ss.Name = '{Orthopyroxene}'";
      using (var cmd = c.CreateCommand())
      {
        cmd.Transaction = t;
        cmd.CommandText = sql;
        using (var reader = cmd.ExecuteReader())
          while (reader.Read())
            return reader.GetGuid(0);
      }

      return Guid.Empty;
    }

    /// <summary>
    /// Builds one entry from rows that join the solid solution to each mineral's category and
    /// palette colour. Each row adds an end member, so a mineral with several categories or palette
    /// rows appears more than once and weighs more in the average colour. A category with no
    /// palette association yields no row, which later makes the vertex store null. Returns null
    /// when no rows come back or when rows disagree on the solid solution id or name.
    /// </summary>
    private static SolidSolutionEntry GetOrthopyroxeneEndmembers(IDbConnection c, IDbTransaction t)
    {
      var sql = $"SELECT ss.Id, ss.Name, ssm.Mineral_Id, c.Name,cpca.Color From SolidSolution ss\r\nJOIN SolidSolutionMinerals ssm on ssm.SolidSolution_Id = ss.Id\r\nJOIN MineralCategories mc on mc.Mineral_Id = ssm.Mineral_Id\r\nJOIN Category c on c.Id = mc.Category_Id\r\nJOIN ColorPaletteCategoryAssociation cpca on cpca.Category_Id = c.Id\r\nWHERE ss.Name = '{Orthopyroxene}'\r\nORDER BY ss.Name";

      SolidSolutionEntry pyroxene = null;
      using (var cmd = c.CreateCommand())
      {
        cmd.Transaction = t;
        cmd.CommandText = sql;
        using (var reader = cmd.ExecuteReader())
          while (reader.Read())
          {
            var id = reader.GetGuid(0);
            var name = reader.GetString(1);
            var endNumberId = reader.GetGuid(2);
            var endMemberName = reader.GetString(3);
            var colour = reader.GetString(4);
            if (pyroxene == null)
            {
              pyroxene = new SolidSolutionEntry();
              pyroxene.SolidSolutionId = id;
              pyroxene.SolidSolutionName = name;
            }
            else
            {
              if (pyroxene.SolidSolutionId != id) return null;
              if (pyroxene.SolidSolutionName != name) return null;
            }
            var emd = new MineralEndMember();
            emd.Id = endNumberId;
            emd.Name = endMemberName;
            emd.Colour = colour.FromHexString();
            pyroxene.EndMembers.Add(emd);
          }
      }
      return pyroxene;
    }
  }
}
