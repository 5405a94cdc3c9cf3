/*
 * Removes every solid solution, along with its SolidSolutionMinerals rows, whose set of two or
 * more minerals is wholly contained in another solid solution's set. Up runs four steps in one
 * connection and transaction: it loads all ids and names, fills each one's mineral set with one
 * query per solid solution, compares every pair in memory, and then deletes the chosen ones. The
 * in-memory SolidSolution objects are the only state the steps share. Each step needs the output
 * of the step before it.
 */
using FluentMigrator;
using System.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SQLite;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
	[Migration(201908051722)]
	public class DeleteMagnesiumAmphiboleSolidSolution : MreMigration
	{
		public override void Up()
		{
			Execute.WithConnection((c, t) => 
			{
				// The order of this list, as the reader returns it, decides which of two solid
				// solutions with identical mineral sets is kept.
				var solidSolutions = GetSolidSolutions(c, t);

				BuildSolidSolutionMineralDictionary(c, t, solidSolutions);

				var solidSolutionSubsets = FindSolidSolutionSubsets(solidSolutions);

				RemoveSolidSolutionSubsets(c, t, solidSolutionSubsets);
			});
		}

		private void RemoveSolidSolutionSubsets(IDbConnection c, IDbTransaction t, Dictionary<Guid, string> solidSolutionSubsets)
		{
			foreach (var ss in solidSolutionSubsets)
			{
				var id = ss.Key;
				var name = ss.Value;

				using (var cmd = c.CreateCommand())
				{
					cmd.Transaction = t;

					// Link rows are deleted before the SolidSolution row, so no link is left
					// referring to a removed id.
					cmd.CommandText = "DELETE FROM SolidSolutionMinerals WHERE SolidSolution_Id=@SolidSolutionId";

					cmd.Parameters.Add(new SQLiteParameter("@SolidSolutionId", DbType.Guid) { Value = id });

					cmd.ExecuteNonQuery();

					cmd.CommandText = "DELETE FROM SolidSolution WHERE Id=@SolidSolutionId";

					cmd.Parameters.Add(new SQLiteParameter("@SolidSolutionId", DbType.Guid) { Value = id });

					cmd.ExecuteNonQuery();
				}
			}
		}

		/// <summary>
		/// Example: A={m1,m2} at index 0 and B={m1,m2,m3} at index 1 returns A as a subset, and B
		/// is kept because m3 is not in A. Solid solutions with zero or one mineral are never
		/// returned.
		/// </summary>
		private Dictionary<Guid, string> FindSolidSolutionSubsets(List<SolidSolution> solidSolutionsMinerals)
		{
			Dictionary<Guid, string> subsets = new Dictionary<Guid, string>();

			for (int c1 = 0; c1 < solidSolutionsMinerals.Count; c1++)
			{
				var ss1 = solidSolutionsMinerals[c1];

				if (ss1.MineralsIds.Count > 1)
				{
					for (int c2 = 0; c2 < solidSolutionsMinerals.Count; c2++)
					{
						// Two solid solutions with identical mineral sets each count as a subset
						// of the other, so only the later one is removed.
						if (c1 != c2)
						{
							//Does the minerals list in ss1 exist again in ss2?

							if (DoesMineralListContainAllMinerals(ss1.MineralsIds, solidSolutionsMinerals[c2].MineralsIds)
								&& (c1 > c2 || !ss1.MineralsIds.SetEquals(solidSolutionsMinerals[c2].MineralsIds)))
							{
								subsets[ss1.SolidSolutionId] = ss1.SolidSolutionName;

								// One containing solid solution is enough, so the inner scan stops
								// at the first match.
								break;
							}
						}
					}
				}
			}

			return subsets;
		}

		/// <summary>
		/// Returns true for an empty first set, but callers only pass sets with more than one
		/// element.
		/// </summary>
		private bool DoesMineralListContainAllMinerals(HashSet<Guid> mineralSubSet, HashSet<Guid> largerMineralList)
		{
			foreach (var id in mineralSubSet)
			{
				if (!largerMineralList.Contains(id))
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Fills each object's MineralsIds in place and returns nothing; duplicate Mineral_Id rows
		/// collapse into one entry in the HashSet.
		/// </summary>
		private void BuildSolidSolutionMineralDictionary(IDbConnection c, IDbTransaction t, List<SolidSolution> solidSolutions)
		{
			foreach (var solidSolution in solidSolutions)
			{
				using (var cmd = c.CreateCommand())
				{
					cmd.Transaction = t;

					cmd.CommandText = "SELECT Mineral_Id FROM SolidSolutionMinerals WHERE SolidSolution_Id=@SolidSolutionId";

					cmd.Parameters.Add(new SQLiteParameter("@SolidSolutionId", DbType.Guid) { Value = solidSolution.SolidSolutionId });

					using (var r = cmd.ExecuteReader())
					{
						while (r.Read())
						{
							var id = r.GetGuid(0);

							solidSolution.MineralsIds.Add(id);
						}
					}
				}
			}
		}

		private List<SolidSolution> GetSolidSolutions(IDbConnection c, IDbTransaction t)
		{
			List<SolidSolution> solidSolutions = new List<SolidSolution>();

			using (var cmd = c.CreateCommand())
			{
				cmd.Transaction = t;

				cmd.CommandText = "SELECT Id,Name FROM SolidSolution";

				using (var r = cmd.ExecuteReader())
				{
					while (r.Read())
					{
						var solidSolutionId = r.GetGuid(0);
						var solidSolutionName = r.GetString(1);
						solidSolutions.Add(new SolidSolution() { SolidSolutionId = solidSolutionId, SolidSolutionName = solidSolutionName });
					}
				}
			}

			return solidSolutions;
		}

		class SolidSolution
		{
			public Guid SolidSolutionId { get; set; }
			public string SolidSolutionName { get; set; }

			public HashSet<Guid> MineralsIds { get;  } = new HashSet<Guid>();
		}
	}
}
