/*
 * Makes sure a reporting secondary list named "standard" exists, then fills it with reporting
 * groups built from the database's categories at the 'Group' grouping level. Three commands share
 * the caller's connection and transaction: one is reused for the lookup, the list insert and the
 * source query; one inserts groups; one inserts group entries. Each source category produces one
 * ReportingGroup row per run, tracked through a dictionary. Each compositional range under that
 * category produces one ReportingGroupEntry row pointing at it. Nothing here commits, so the
 * caller's transaction decides whether all of these rows persist.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using Rendario.Applications.WelterenMineral.Database.Migrations;
using Rendario.Applications.WelterenMineral.Utils;

namespace Rendario.Applications.WelterenMineral.Database.SharedCommands
{
    public class CreateDefaultSecondaryListCommand : ICreateDefaultSecondaryListCommand, ISharedDbCommand
    {
        /// <summary>
        /// Used both to find and to create the list, so once the insert below has run, later runs
        /// find the row by this name instead of inserting another.
        /// </summary>
        private readonly string defaultSecondaryListName = "standard";
        /// <summary>
        /// Group ids are built by passing "default_", the group name and a suffix supplied by the
        /// factory into GuidUtility.CreateSecondaryListEntryGuid, so the same group name leads to
        /// the same input string.
        /// </summary>
        private readonly PredictableNonCollidingGuidFactory<string> _guidFactory
            = new PredictableNonCollidingGuidFactory<string>((str, nameSuffix) => $"default_{str}{nameSuffix}", GuidUtility.CreateSecondaryListEntryGuid);

        /// <summary>
        /// Expects t to be a transaction on c; every command below is bound to it, so all reads and
        /// inserts roll back together with the caller's work.
        /// </summary>
        public void Run(IDbConnection c, IDbTransaction t)
        {
            using (var groupEntryCommand = c.CreateCommand())
            {
                using (var groupCommand = c.CreateCommand())
                {
                    using (var getInfoCommand = c.CreateCommand())
                    {
                        getInfoCommand.Transaction = t;
                        groupCommand.Transaction = t;
                        groupEntryCommand.Transaction = t;

                        getInfoCommand.CommandText = "SELECT Id FROM ReportingSecondaryList WHERE DisplayName = @name";
                        getInfoCommand.Parameters.Add(new SQLiteParameter("@name", DbType.String) { Value = defaultSecondaryListName });

                        Guid secondaryListId = Guid.Empty;
                        using (var reader = getInfoCommand.ExecuteReader())
                        {
                            // If several rows share the display name, the last one read wins; if
                            // none match, the id stays Guid.Empty.
                            while (reader.Read())
                            {
                                secondaryListId = reader.GetGuid(0);
                            }
                        }

                        // Guid.Empty is the not-found marker from the loop above.
                        if (secondaryListId == Guid.Empty)
                        {
                            // The @name parameter must be removed before the command is reused, or
                            // the insert would carry a stray parameter.
                            getInfoCommand.Parameters.Clear();

                            // The id is derived from the fixed string "default", not from the
                            // "standard" display name.
                            secondaryListId = GuidUtility.CreateSecondaryListGuid("default");

                            getInfoCommand.CommandText = "INSERT INTO ReportingSecondaryList(Id, DisplayName) VALUES(@c1,@c2)";
                            getInfoCommand.Parameters.Add(new SQLiteParameter("@c1", DbType.Guid) { Value = secondaryListId });
                            getInfoCommand.Parameters.Add(new SQLiteParameter("@c2", DbType.String) { Value = defaultSecondaryListName });

                            getInfoCommand.ExecuteNonQuery();
                        }

                        // Drops @c1 and @c2 from the insert so the select below runs without
                        // leftover parameters.
                        getInfoCommand.Parameters.Clear();

                        // Column order here matches the ordinal reads below: 0 range id, 1 range
                        // name, 2 category id, 3 category name, 4 colour.
                        getInfoCommand.CommandText = @"SELECT sscr.Id as SSCRId, sscr.Name as SSCR, cat.Id as GroupId, cat.Name as GroupName, sscr.Colour FROM SolidSolutionCompositionalRange sscr
                                            JOIN SolidSolutionCompositionalRangeDefinition ssd ON ssd.Id = sscr.SolidSolutionCompositionalRangeDefinitionId
                                            JOIN SolidSolution ss ON ss.Id = ssd.SolidSolutionId
                                            JOIN Category cat ON cat.Id = ss.Category_Id
                                            JOIN GroupingLevel gl ON gl.Id = cat.Level_Id
                                            WHERE gl.Name = 'Group'";

                        // Maps a source Category id to the ReportingGroup id created for it during
                        // this run.
                        Dictionary<Guid, Guid> addedGroups = new Dictionary<Guid, Guid>();

                        using (var reader = getInfoCommand.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                var sscrId = reader.GetGuid(0);
                                var sscr = reader.GetString(1);
                                var groupId = reader.GetGuid(2);
                                var groupName = reader.GetString(3);
                                var groupColor = reader.GetString(4);

                                Guid reportingGroupId;

                                // The first row for a category inserts its group. For example,
                                // three ranges under one category give one ReportingGroup insert
                                // and three ReportingGroupEntry inserts, all pointing at the same
                                // group id.
                                if (!addedGroups.ContainsKey(groupId))
                                {
                                    reportingGroupId = _guidFactory.GenerateGuidWithoutCollission(groupName);
                                    groupCommand.CommandText = "INSERT INTO ReportingGroup(Id, ReportingSecondaryListId, DisplayName, Colour) " +
                                                                "VALUES(@c1,@c2,@c3,@c4)";
                                    groupCommand.Parameters.Add(new SQLiteParameter("@c1", DbType.Guid) { Value = reportingGroupId });
                                    groupCommand.Parameters.Add(new SQLiteParameter("@c2", DbType.Guid) { Value = secondaryListId });
                                    groupCommand.Parameters.Add(new SQLiteParameter("@c3", DbType.String) { Value = groupName });
                                    groupCommand.Parameters.Add(new SQLiteParameter("@c4", DbType.String) { Value = groupColor });

                                    groupCommand.ExecuteNonQuery();
                                    addedGroups[groupId] = reportingGroupId;
                                }
                                else
                                {
                                    // Later rows for the same category reuse the group id stored
                                    // when it was first inserted.
                                    reportingGroupId = addedGroups[groupId];
                                }

                                // Runs for every row, linking the range to its group whether the
                                // group was just created or reused.
                                groupEntryCommand.CommandText = "INSERT INTO ReportingGroupEntry(ReportingGroupId, SolidSolutionCompositionalRangeId) " +
                                                                "VALUES(@c1,@c2)";
                                groupEntryCommand.Parameters.Add(new SQLiteParameter("@c1", DbType.Guid) { Value = reportingGroupId });
                                groupEntryCommand.Parameters.Add(new SQLiteParameter("@c2", DbType.Guid) { Value = sscrId });

                                groupEntryCommand.ExecuteNonQuery();
                            }
                        }
                    }
                }
            }
        }
    }
}
