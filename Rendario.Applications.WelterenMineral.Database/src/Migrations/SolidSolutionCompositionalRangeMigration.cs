/*
 * Creates two tables, one holding a compositional range definition per solid solution and one
 * holding that definition's named ranges, then seeds a single "All" range for each existing solid
 * solution that has a palette colour. Up creates both tables before
 * InsertExistingSolidSolutionsAsRanges runs, because those inserts write into them.
 * InsertSolidSolutionCompositionalRangeData is a static helper that takes any migration and an
 * array of loaders. For each loader it finds the solid solution by name, maps vertex hex ids to
 * mineral ids through LookupMineralGuids and HexToBytes, and writes one definition row plus one
 * row per range holder. Both insert paths build definition ids from the solid solution name and
 * range ids from the string "name - rangeName", and run inside the migration's connection and
 * transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Drawing;
using System.Linq;
using System.Text;
using Rendario.Applications.WelterenMineral.Utils.Databases.Migrations;
using Rendario.Applications.WelterenMineral.Utils;
using FluentMigrator;
using Newtonsoft.Json;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
	// Creates the solid solution compositional range tables and fills them from the existing solid solutions.
	[Migration(201902190900)]
	public class SolidSolutionCompositionalRangeMigration : MreMigration
	{
		/// <summary>
		/// Holds one range until it is written. Setters are private, so values come only from the
		/// two factories: CreateFullRange gives the "All" range with no points and EntireRangeFlag
		/// set, and CreateSubRange gives a named range bounded by points.
		/// </summary>
		internal class CompositionalRangeHolder
		{
			public Color Colour { get; private set; }
			public string Name { get; private set; }
			public bool EntireRangeFlag { get; private set; }
			/// <summary>
			/// Serialized to a JSON array into RangeStore; for a full range this is an empty list,
			/// which is stored as "[]".
			/// </summary>
			public List<Point> Points { get; private set; }

			internal Guid GetGuidFromSolidSolutionAndRange(SolidSolutionCompositionalRangeLoader solidSolutionCompositionalRangeData)
			{
				// The id is built from the solid solution name plus the range name, for example
				// "Olivine" and "All" give "Olivine - All". This is the same string that
				// InsertExistingSolidSolutionsAsRanges uses for its All row.
				return GuidUtility.CreateSolidSolutionCompositionalRangeGuid(solidSolutionCompositionalRangeData.SolidSolutionName + " - " + this.Name);
			}

			internal static CompositionalRangeHolder CreateFullRange(Color c)
			{
				return new CompositionalRangeHolder()
				{
					Name = "All",
					Colour = c,
					EntireRangeFlag = true,
					Points = new List<Point>()
				};
			}

			/// <summary>
			/// ToList copies the sequence, so later changes to the caller's points do not reach the
			/// holder.
			/// </summary>
			internal static CompositionalRangeHolder CreateSubRange(string name, Color c, IEnumerable<Point> points)
			{
				return new CompositionalRangeHolder()
				{
					Name = name,
					Colour = c,
					EntireRangeFlag = false,
					Points = points.ToList()
				};
			}
		}

		/// <summary>
		/// Input to InsertSolidSolutionCompositionalRangeData: the name used to find the
		/// SolidSolution row, the vertex mineral ids as hex strings, and the ranges to insert under
		/// that solution's definition.
		/// </summary>
		internal class SolidSolutionCompositionalRangeLoader
		{
			public string SolidSolutionName { get; }
			/// <summary>
			/// Each entry is turned into bytes by HexToBytes and matched against
			/// MineralCategories.Mineral_Id; the resulting ids keep this order in VertexStore.
			/// </summary>
			public IEnumerable<string> VertexGuids;
			public ICollection<CompositionalRangeHolder> CompositionalRanges;

			public SolidSolutionCompositionalRangeLoader(string solidSolutionName, string[] vertexGuids, ICollection<CompositionalRangeHolder> compositionalranges)
			{
				this.SolidSolutionName = solidSolutionName;
				this.VertexGuids = vertexGuids;
				this.CompositionalRanges = compositionalranges;
			}
		}

		public override void Up()
		{
			// RecipeId and VertexStore are nullable; both insert paths here write DBNull for
			// RecipeId. Deleting or updating a solid solution cascades to its definition.
			MreCreate.MreTable("SolidSolutionCompositionalRangeDefinition")
				.WithColumn("Id").AsGuid().PrimaryKey()
				.WithColumn("SolidSolutionId").AsGuid().SQLiteForeignKey("fk_SolidSolution", null, "SolidSolution", "Id")
					.OnDeleteOrUpdate(Rule.Cascade)
				.WithColumn("RecipeId").AsGuid().Nullable().SQLiteForeignKey("fk_Recipe", null, "Recipe", "Id")
					.OnDeleteOrUpdate(Rule.Cascade)
				.WithColumn("VertexStore").AsString().Nullable();
				
			// Impossible defaults to false, and neither insert here sets it, so every seeded range
			// starts as possible.
			MreCreate.MreTable("SolidSolutionCompositionalRange")
				.WithColumn("Id").AsGuid().PrimaryKey()
				.WithColumn("SolidSolutionCompositionalRangeDefinitionId").AsGuid().Nullable().SQLiteForeignKey("fk_SolidSolutionCompositionalRangeDefinition", null, "SolidSolutionCompositionalRangeDefinition", "Id")
					.OnDeleteOrUpdate(Rule.Cascade)
				.WithColumn("Name").AsString()
				.WithColumn("Colour").AsString()
				.WithColumn("RangeStore").AsString().Nullable()
				.WithColumn("EntireRangeFlag").AsBoolean()
				.WithColumn("Impossible").AsBoolean().NotNullable().WithDefaultValue(false);

			// For each existing solid solution, create the fully open compositional range list
			// (which mimics the current way of working).
			InsertExistingSolidSolutionsAsRanges();
		}


		/// <summary>
		/// Being static and taking the migration as a parameter lets other migrations reuse it. A
		/// loader whose name matches no SolidSolution row is skipped, and nothing is written for
		/// it.
		/// </summary>
		internal static void InsertSolidSolutionCompositionalRangeData(FluentMigrator.Migration migration, SolidSolutionCompositionalRangeLoader[] solidSolutionCompositionalRangeLoader)
		{
			migration.Execute.WithConnection((c, t) =>
			{
				foreach (SolidSolutionCompositionalRangeLoader solidsolutioncompositionalrangeloader in solidSolutionCompositionalRangeLoader)
				{
					// Create guid for the range definition from the solid solution name.
					Guid id = GuidUtility.CreateSolidSolutionCompositionalRangeDefinitionGuid(solidsolutioncompositionalrangeloader.SolidSolutionName);
					Guid solidSolutionGuid = Guid.Empty;
					object recipeGuid = System.DBNull.Value;

					// Select the solid solution corresponding to this name.
					string solidSolutionName = solidsolutioncompositionalrangeloader.SolidSolutionName;
					using (var cmd = c.CreateCommand())
					{
						cmd.Transaction = t;
						cmd.CommandText = "SELECT Id, Name FROM SolidSolution WHERE Name=@c1";
						cmd.Parameters.Add(new SQLiteParameter("@c1", DbType.String) { Value = solidSolutionName });
						using (IDataReader r = cmd.ExecuteReader())
						{
							// If several rows share the name, the last one read wins; if none
							// match, the id stays Guid.Empty.
							while (r.Read())
							{
								solidSolutionGuid = r.GetGuid(0);
							}
						}
					}

					if (solidSolutionGuid != Guid.Empty)
					{
						// Serialize the JSON string of GUIDs that our SQL statements/loader generates.
						
						string jsonSerializedVertexIds = JsonConvert.SerializeObject(LookupMineralGuids(c, t, solidsolutioncompositionalrangeloader.VertexGuids));

						using (var cmd = c.CreateCommand())
						{
							cmd.Transaction = t;
							cmd.CommandText = @"INSERT INTO SolidSolutionCompositionalRangeDefinition(Id, SolidSolutionId, RecipeId, VertexStore)
                            VALUES(@c1,@c2,@c3,@c4);";
							cmd.Parameters.Add(new SQLiteParameter("@c1", DbType.Guid) { Value = id });
							cmd.Parameters.Add(new SQLiteParameter("@c2", DbType.Guid) { Value = solidSolutionGuid });
							cmd.Parameters.Add(new SQLiteParameter("@c3", DbType.Guid) { Value = recipeGuid });
							cmd.Parameters.Add(new SQLiteParameter("@c4", DbType.String) { Value = jsonSerializedVertexIds });
							cmd.ExecuteNonQuery();
						}

						// Add the ranges to the table
						foreach (CompositionalRangeHolder compositionalRangeHolder in solidsolutioncompositionalrangeloader.CompositionalRanges)
						{
							// Uses this loader's solid solution name, so the same range name under
							// different solid solutions gets different ids.
							Guid g = compositionalRangeHolder.GetGuidFromSolidSolutionAndRange(solidsolutioncompositionalrangeloader);
							string jsonSerializedPoints = JsonConvert.SerializeObject(compositionalRangeHolder.Points);

							using (var cmd = c.CreateCommand())
							{
								cmd.Transaction = t;
								cmd.CommandText = @"INSERT INTO SolidSolutionCompositionalRange(Id, SolidSolutionCompositionalRangeDefinitionId, Name, Colour, RangeStore, EntireRangeFlag)
                             VALUES(@c1,@c2,@c3,@c4,@c5,@c6);";
								cmd.Parameters.Add(new SQLiteParameter("@c1", DbType.Guid) { Value = g });
								cmd.Parameters.Add(new SQLiteParameter("@c2", DbType.Guid) { Value = id });
								cmd.Parameters.Add(new SQLiteParameter("@c3", DbType.String) { Value = compositionalRangeHolder.Name });
								// Holder colours are stored as hex strings, while the All path
								// stores the palette colour text exactly as read.
								cmd.Parameters.Add(new SQLiteParameter("@c4", DbType.String) { Value = compositionalRangeHolder.Colour.ToHexString() });
								cmd.Parameters.Add(new SQLiteParameter("@c5", DbType.String) { Value = jsonSerializedPoints });
								cmd.Parameters.Add(new SQLiteParameter("@c6", DbType.Boolean) { Value = compositionalRangeHolder.EntireRangeFlag });
								cmd.ExecuteNonQuery();
							}
						}
					}
				}
			});
		}

		/// <summary>
		/// Seeds one definition and one "All" range per solid solution that the colour query
		/// returns. A solid solution with no colour from either branch gets no rows.
		/// </summary>
		private void InsertExistingSolidSolutionsAsRanges()
		{
			Execute.WithConnection((c, t) =>
			{
				// First let's get a list of all of our Solid Solutions and corresponding endmembers.
				// We will grab all solid solutions and the associated mineral colours from it's endmembers (full range list).
				Dictionary<string, Guid> solidSolutionNamesAndGuids = new Dictionary<string, Guid>();
				Dictionary<string, string> solidSolutionNamesAndColours = new Dictionary<string, string>();
				using (var cmd = c.CreateCommand())
				{
					cmd.Transaction = t;
					// The first branch matches a solid solution to a category of the same name and
					// takes that category's palette colour. The second branch takes solid
					// solutions with Series=1 and reduces them to one member mineral each with
					// GROUP BY, then takes that mineral's category colour. UNION merges the two
					// branches and drops exact duplicate rows.
					cmd.CommandText = @"	SELECT ss.id, ss.name, MineralColours.Color FROM SolidSolution ss
	                                        JOIN
	                                        (SELECT c.Name, cp.Color, m.* FROM Mineral m
	                                        JOIN MineralCategories mc ON m.Id = mc.Mineral_Id
	                                        JOIN Category c ON c.Id = mc.Category_Id
	                                        JOIN ColorPaletteCategoryAssociation cp ON cp.Category_Id = c.Id) as MineralColours ON ss.Name=MineralColours.Name 
	                                        UNION
	                                        SELECT ss.id, ss.name, cp.Color FROM SolidSolution ss
	                                        JOIN
	                                        (SELECT Mineral_Id, SolidSolution_Id FROM SolidSolutionMinerals WHERE SolidSolution_Id IN
	                                        (SELECT Id FROM SolidSolution WHERE Series=1)
	                                        GROUP BY SolidSolution_Id) as ssmin ON SolidSolution_Id=ss.Id
	                                        JOIN MineralCategories mc ON ssmin.Mineral_Id = mc.Mineral_Id
	                                        JOIN Category c ON c.Id = mc.Category_Id
	                                        JOIN ColorPaletteCategoryAssociation cp ON cp.Category_Id = c.Id
	                                        order by ss.Name";
					using (IDataReader r = cmd.ExecuteReader())
					{
						while(r.Read())
						{
							var name = r.GetString(1);
							// Both dictionaries are keyed by name, so they always share the same
							// keys. A name that returns several colours keeps whichever row comes
							// last in name order.
							solidSolutionNamesAndGuids[name] = r.GetGuid(0);
							solidSolutionNamesAndColours[name] = r.GetString(2);
						}
					}
				}
				
				// Now lets create the standard All lists for each solid solution.
				foreach(KeyValuePair<string, Guid> kvp in solidSolutionNamesAndGuids)
				{
					// First the def:
					Guid id = GuidUtility.CreateSolidSolutionCompositionalRangeDefinitionGuid(kvp.Key);
					Guid solidSolutionGuid = kvp.Value;
					object recipeGuid = System.DBNull.Value;
					using (var cmd = c.CreateCommand())
					{
						cmd.Transaction = t;
						cmd.CommandText = @"INSERT INTO SolidSolutionCompositionalRangeDefinition(Id, SolidSolutionId, RecipeId, VertexStore)
                            VALUES(@c1,@c2,@c3,@c4);";
						cmd.Parameters.Add(new SQLiteParameter("@c1", DbType.Guid) { Value = id });
						cmd.Parameters.Add(new SQLiteParameter("@c2", DbType.Guid) { Value = solidSolutionGuid });
						cmd.Parameters.Add(new SQLiteParameter("@c3", DbType.Guid) { Value = recipeGuid });
						// VertexStore stays null for the All definition, unlike the helper, which
						// always writes a JSON array.
						cmd.Parameters.Add(new SQLiteParameter("@c4", DbType.String) { Value = DBNull.Value});
						cmd.ExecuteNonQuery();
					}

					// Now the actual range:
					Guid g = GuidUtility.CreateSolidSolutionCompositionalRangeGuid(kvp.Key + " - " + "All");
					
					string colour = solidSolutionNamesAndColours[kvp.Key];
					// An empty list serializes to "[]", so RangeStore is "[]" rather than null.
					string jsonSerializedPoints = JsonConvert.SerializeObject(new List<Point>());

					using (var cmd = c.CreateCommand())
					{
						cmd.Transaction = t;
						cmd.CommandText = @"INSERT INTO SolidSolutionCompositionalRange(Id, SolidSolutionCompositionalRangeDefinitionId, Name, Colour, RangeStore, EntireRangeFlag)
                            VALUES(@c1,@c2,@c3,@c4,@c5,@c6);";
						cmd.Parameters.Add(new SQLiteParameter("@c1", DbType.Guid) { Value = g });
						cmd.Parameters.Add(new SQLiteParameter("@c2", DbType.Guid) { Value = id });
						cmd.Parameters.Add(new SQLiteParameter("@c3", DbType.String) { Value = "All" });
						cmd.Parameters.Add(new SQLiteParameter("@c4", DbType.String) { Value = colour });
						cmd.Parameters.Add(new SQLiteParameter("@c5", DbType.String) { Value = jsonSerializedPoints});
						// Marks the range as covering the whole composition, which matches
						// CreateFullRange.
						cmd.Parameters.Add(new SQLiteParameter("@c6", DbType.Boolean) { Value = true });
						cmd.ExecuteNonQuery();
					}
				}
			});
		}

		/// <summary>
		/// For each hex id, queries the mineral's categories at the GroupingLevel with Order 3. It
		/// keeps the Mineral_Id from the last row read, or Guid.Empty if there is none. The output
		/// therefore lines up one-to-one with the input.
		/// </summary>
		internal static List<Guid> LookupMineralGuids(IDbConnection c, IDbTransaction t, IEnumerable<string> vertexGuids)
		{
			var retVal = new List<Guid>();
			foreach (string s in vertexGuids)
			{
				Guid g = System.Guid.Empty;
				using (var cmd = c.CreateCommand())
				{
					cmd.Transaction = t;
					cmd.CommandText = @"SELECT Name, Mineral_Id, Category_Id FROM MineralCategories JOIN
                                            (SELECT Id as CategoryId, Name FROM Category WHERE Level_Id =
                                            (SELECT Id FROM GroupingLevel WHERE [Order]=3)) CAT ON MineralCategories.Category_Id = CategoryId WHERE Mineral_Id=@c1";
					// The parameter is bound as Binary so that it compares with Mineral_Id as raw
					// bytes rather than as text.
					cmd.Parameters.Add(new SQLiteParameter("@c1", DbType.Binary) { Value = HexToBytes(s) });
					using (var r = cmd.ExecuteReader())
					{
						while (r.Read())
						{
							r.GetString(0);
							g = r.GetGuid(1);
						}
					}
				}
				// The id is added even when it is Guid.Empty, so the vertex positions are kept.
				retVal.Add(g);
			}
			return retVal;
		}

		/// <summary>
		/// Reads two characters per byte, for example "0A1F" gives {0x0A, 0x1F}. Null gives an
		/// empty array, and characters that are not hex make Convert.ToByte throw.
		/// </summary>
		private static byte[] HexToBytes(string hex)
		{
			if (hex == null)
			{
				return new byte[0];
			}
			var bytes = new byte[hex.Length / 2];
			for (int i = 0; i < bytes.Length; i++)
			{
				bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
			}
			return bytes;
		}

		public override void Down()
		{
		}
	}
}
