/*
 * Reshapes the species ranges of the Pyroxene solid solution by overwriting each range's stored
 * polygon with newer geometry. Up checks that exactly one Pyroxene exists with exactly the three
 * expected end-member categories. It then collects every range whose name is one of the seven
 * species names. Only when that count equals the species list length does it update each range's
 * RangeStore, matching a range to its species by name and ignoring case. Range ids, names, colours
 * and flags are left as they are.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Drawing;
using System.Linq;
using System.Text;
using FluentMigrator;
using Rendario.Applications.WelterenMineral.Utils;
using Newtonsoft.Json;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
  [Migration(202009301429)]
  public class PyroxeneSolidSolutionPatch : MreMigration
  {
    internal static readonly JsonSerializerSettings SerializerSettings = new JsonSerializerSettings
    {
      Formatting = Formatting.Indented,
      TypeNameHandling = TypeNameHandling.Auto,
    };

    #region MigrationConstants

    private class PyroxeneSpeciesToUpdate
    {
      public Guid Id { get; set; }
      public string SpeciesName { get; set; }
      public Guid SolidSolutionCompositionalRangeDefinitionId { get; set; }
    }

    private readonly PredictableNonCollidingGuidFactory<string> _guidFactory = new PredictableNonCollidingGuidFactory<string>(
      (str, nameSuffix) => $"standardpyroxene_{str}{nameSuffix}", GuidUtility.CreateReportGroupingGuid);

    /// <summary>
    /// These are the polygons this patch writes. Their names must match those in
    /// CompositionalRangesToEdit for the lookup during the update.
    /// </summary>
    private readonly List<SpeciesDefinition> PyroxeneSpecies = new List<SpeciesDefinition>()
    {
      // new geometry as of September 2020
      new SpeciesDefinition("Enstatite", new[]{ new Point(0, 0), new Point(5, 10), new Point(50, 10), new Point(50, 0) }),
      new SpeciesDefinition("Ferrosilite",new []{ new Point(50, 0), new Point(100, 0), new Point(95, 10), new Point(50, 10) }),
      new SpeciesDefinition("Augite", new[]{ new Point(19, 35), new Point(81, 35), new Point(88, 23), new Point(12, 23) }), // Ca ~ 35%
      new SpeciesDefinition("Pigeonite", new[]{ new Point(5, 10), new Point(95, 10), new Point(88, 23), new Point(12, 23) }),
      new SpeciesDefinition("Diopside", new[]{ new Point(19, 35), new Point(50, 35), new Point(50, 47), new Point(26, 47) }), // Ca ~ 35%
      new SpeciesDefinition("Hedenbergite", new[]{ new Point(50, 35), new Point(81, 35), new Point(74, 47), new Point(50, 47) }),
      new SpeciesDefinition("INVALID", new[]{ new Point(50, 87), new Point(26, 47), new Point(74, 47) }, impossible: true),
    };
    #endregion

    private const string Enstatite = "Enstatite";

    private const string Ferrosilite = "Ferrosilite";

    private const string Wollastonite = "Ca2Si2O6";

    private const string Pyroxene = "Pyroxene";

    /// <summary>
    /// Migrates Pyroxene species to a new set of species compositional ranges
    /// </summary>
    public override void Up()
    {
      Execute.WithConnection(
        (IDbConnection c, IDbTransaction t) =>
        {
          if (!DoesDatabaseContainExpectedPyroxeneSolidSolution(c, t)) return;
          var speciesToUpdate = FindIncorrectPyroxeneSpeciesRanges(c, t);
          // Ranges are found by name across all solid solutions. Any count other than seven, such
          // as a second Augite range elsewhere or a missing species, leaves everything untouched.
          if (speciesToUpdate.Count != PyroxeneSpecies.Count) return;
          WriteNewOrthoPyroxeneSpeciesRanges(c, t, speciesToUpdate);
        });
    }

    /// <summary>
    /// Same category check as the Orthopyroxene migration, but against the solid solution named
    /// Pyroxene; no range count is checked here.
    /// </summary>
    private bool DoesDatabaseContainExpectedPyroxeneSolidSolution(IDbConnection c, IDbTransaction t)
    {
      using (var cmd = c.CreateCommand())
      {
        // Check that exactly 1 Pyroxene exists
        var z0 = $"SELECT COUNT(ss.Id) From SolidSolution ss WHERE ss.Name = '{Pyroxene}'";
        cmd.Transaction = Transaction;
        cmd.CommandText = z0;
        if ((long)cmd.ExecuteScalar() != 1L)
          return false;
      }

      using (var cmd = c.CreateCommand())
      {
        cmd.Transaction = Transaction;
        var z2 =
          $"SELECT cat.Name From SolidSolution ss\r\nJOIN SolidSolutionMinerals ssm on ssm.SolidSolution_Id = ss.Id\r\nJOIN MineralCategories mc on mc.Mineral_Id = ssm.Mineral_Id\r\nJOIN Category cat on cat.Id = mc.Category_Id\r\nWHERE ss.Name = '{Pyroxene}'";
        cmd.CommandText = z2;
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

    private List<PyroxeneSpeciesToUpdate> FindIncorrectPyroxeneSpeciesRanges(IDbConnection c, IDbTransaction t)
    {
      var ret = new List<PyroxeneSpeciesToUpdate>();

      using (var cmd = c.CreateCommand())
      {
        var namesString = new StringBuilder();
        // Each name is quoted and followed by a comma, giving
        // 'Enstatite','Ferrosilite',…,'INVALID', before the trailing comma is cut.
        for (var i = 0; i < CompositionalRangesToEdit.Length; i++)
        {
          namesString.Append("'");
          namesString.Append(CompositionalRangesToEdit[i]);
          namesString.Append("',");
        }

        var searchNames = namesString.ToString();
        // Remove trailing comma
        searchNames = searchNames.Substring(0, searchNames.Length - 1);

        var sql =
          $"SELECT sscr.Id,sscr.Name,sscr.SolidSolutionCompositionalRangeDefinitionId FROM SolidSolutionCompositionalRange sscr \r\nJOIN SolidSolutionCompositionalRangeDefinition sscrd on sscr.SolidSolutionCompositionalRangeDefinitionId = sscrd.Id \r\nWHERE sscr.Name IN({searchNames})";
        cmd.Transaction = Transaction;
        cmd.CommandText = sql;
        using (var reader = cmd.ExecuteReader())
          while (reader.Read())
          {
            var speciesToUpdate = new PyroxeneSpeciesToUpdate
            {
              Id = reader.GetGuid(0),
              SpeciesName = reader.GetString(1),
              SolidSolutionCompositionalRangeDefinitionId = reader.GetGuid(2),
            };

            ret.Add(speciesToUpdate);
          }
      }
      return ret;
    }

    private void WriteNewOrthoPyroxeneSpeciesRanges(IDbConnection c, IDbTransaction t, List<PyroxeneSpeciesToUpdate> speciesToUpdate)
    {
      var updateRangeStoreSql = @"UPDATE SolidSolutionCompositionalRange SET RangeStore = @RangeStore WHERE Id=@Id";

      foreach (var species in speciesToUpdate)
      {
        var id = species.Id;
        var speciesName = species.SpeciesName;
        // Single throws if no species, or more than one, has this name, so each returned range
        // name must appear exactly once in PyroxeneSpecies.
        var rangeStore = PyroxeneSpecies.Single(o=>string.Equals(o.Name,speciesName,StringComparison.InvariantCultureIgnoreCase)).JsonEncodedVertices;

        using (var cmd = c.CreateCommand())
        {
          cmd.Transaction = t;
          cmd.CommandText = updateRangeStoreSql;
          cmd.Parameters.Add(new SQLiteParameter("@Id", DbType.Guid) { Value = id });
          cmd.Parameters.Add(new SQLiteParameter("@RangeStore", DbType.String) { Value = rangeStore });

          // A count other than one stops the remaining updates. Ranges already updated in this
          // loop are not reverted by this method.
          if (cmd.ExecuteNonQuery() != 1) return;
        }
      }
    }

    /// <summary>
    /// This list and PyroxeneSpecies both hold seven names. Up compares the found ranges with the
    /// latter's count, so the two must stay in step.
    /// </summary>
    private static readonly string[] CompositionalRangesToEdit = new[]
    { Enstatite, Ferrosilite, "Augite", "Pigeonite", "Diopside", "Hedenbergite", "INVALID" };

    public override void Down() => throw new NotImplementedException();

    private static string GetJosnVertextStore(SolidSolutionEntry pyroxene)
    {
      var ep = pyroxene.EndMembers.FirstOrDefault(n => string.Compare(n.Name, Enstatite, true) == 0);
      var fs = pyroxene.EndMembers.FirstOrDefault(n => string.Compare(n.Name, Ferrosilite, true) == 0);
      var ws = pyroxene.EndMembers.FirstOrDefault(n => string.Compare(n.Name, Wollastonite, true) == 0);
      if (ep == null || fs == null || ws == null) return null;
      return JsonConvert.SerializeObject(new List<Guid> { ep.Id, fs.Id, ws.Id }, SerializerSettings);
    }
  }
}
