/*
 * Merges duplicate PropertyDescriptor rows named BSE, CountRate and SpectralMatch into one new
 * descriptor per name, with a fixed Id. All of Up runs inside one Execute.WithConnection callback,
 * in three phases that must stay in order. First, for each name it collects the Ids of the
 * existing rows and then inserts the new row. Next, every TileSetResults row that points at an old
 * Id is re-pointed to the new one. Last, the old descriptor rows are deleted. The nested
 * LessMuntedPropertyDescriptor class supplies the new rows' values.
 */
namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;

    using Rendario.Applications.WelterenMineral.BasicTypes.Models;

    using FluentMigrator;

    [Migration(201511061613L)]
    public class FixDuplicateBsePropertyDescriptor : MreMigration
    {
        public override void Down()
        {
            throw new NotImplementedException();
        }

        public override void Up()
        {
            // NewProperties builds a new dictionary each time it is read, so it is read once here
            // and that copy is used for the whole callback.
            var updatedPropertyDescriptors = LessMuntedPropertyDescriptor.NewProperties;
            this.Execute.WithConnection(
                (c, t) =>
                    {
                        // Maps each new descriptor Id to the Ids of the pre-existing rows that
                        // share its name. The first loop fills it, and the update and delete
                        // phases both read it.
                        var oldPropertyDescriptorGuidToLookup = new Dictionary<Guid, List<Guid>>();

                        // Create new ones
                        foreach (var update in updatedPropertyDescriptors)
                        {
                            var name = update.Key;
                            var lmpd = update.Value;

                            // The list is created before the query runs. A name with no existing
                            // rows therefore still gets an empty list, which the later loops pass
                            // over without doing anything.
                            oldPropertyDescriptorGuidToLookup[lmpd.Id] = new List<Guid>();

                            // Query for all properties that match the property
                            // Get their Guids
                            var query = "SELECT Id from PropertyDescriptor WHERE Name = @Name";
                            // The SELECT must run before the INSERT below. If the order were
                            // swapped, the new row would match its own name, its Id would land in
                            // the old-Id list, and the delete phase would remove it.
                            using (var command = c.CreateCommand())
                            {
                                // Each command joins the migration's transaction t, so every step
                                // runs inside the same transaction.
                                command.Transaction = t;
                                command.CommandText = query;
                                command.Parameters.Add(new System.Data.SQLite.SQLiteParameter("@Name", DbType.String) { Value = name });

                                using (var reader = command.ExecuteReader())
                                    while (reader.Read())
                                    {
                                        // Column 0 is the Id selected by the query. Each row found
                                        // under this name is recorded against the new descriptor's
                                        // Id.
                                        var oldPropertyDescriptorGuid = reader.GetGuid(0);
                                        oldPropertyDescriptorGuidToLookup[lmpd.Id].Add(oldPropertyDescriptorGuid);
                                    }
                            }

                            // Insert new one
                            var insertIntoPropertyDescriptor =
                                $"INSERT INTO PropertyDescriptor (Id, Name, DataType, Unit, IsCustom, IsOptional, ParentType, IsMetadata, DefaultValue, MinRange, MaxRange) VALUES ( @Id, @Name, {(int)LessMuntedPropertyDescriptor.DataType}, @Unit, '{LessMuntedPropertyDescriptor.IsCustom}', {LessMuntedPropertyDescriptor.IsOptional}, {(int)LessMuntedPropertyDescriptor.ParentType}, {LessMuntedPropertyDescriptor.IsMetadata}, {LessMuntedPropertyDescriptor.DefaultValue}, {LessMuntedPropertyDescriptor.MinRange}, {lmpd.MaxRange});";
                            // The columns shared by all three descriptors are interpolated from
                            // static members. Id, Name and Unit are passed as parameters. MaxRange
                            // is interpolated per descriptor: for "BSE" the row gets MaxRange 255
                            // and Unit "BSE Intensity", and for "SpectralMatch" it gets 100 and
                            // "Spectral Match %".
                            using (var command = c.CreateCommand())
                            {
                                command.Transaction = t;
                                command.CommandText = insertIntoPropertyDescriptor;
                                command.Parameters.Add(new System.Data.SQLite.SQLiteParameter("@Id", DbType.Guid) { Value = lmpd.Id });
                                command.Parameters.Add(new System.Data.SQLite.SQLiteParameter("@Name", DbType.String) { Value = name });
                                command.Parameters.Add(new System.Data.SQLite.SQLiteParameter("@Unit", DbType.String) { Value = lmpd.Unit });
                                command.ExecuteNonQuery();
                            }
                        }

                        // Re-pointing happens before any delete, so once the old descriptor rows
                        // are removed no TileSetResults row still references them.
                        var updateSpectrumResultsPropertyDescriptors = "UPDATE TileSetResults SET PropertyDescriptor_Id=@UpdatedPropertyDescriptorId WHERE PropertyDescriptor_Id=@OldPropertyDescriptorId";

                        foreach (var updatedPropertyDescriptorToOldIds in oldPropertyDescriptorGuidToLookup)
                        {
                            var updatedPropertyDescriptorId = updatedPropertyDescriptorToOldIds.Key;
                            var oldPropertyDescriptorIds = updatedPropertyDescriptorToOldIds.Value;

                            // One UPDATE runs for each old Id. If a name had three duplicates,
                            // three statements run, and each one moves that duplicate's results to
                            // the same new Id.
                            foreach (var oldPropertyDescriptorId in oldPropertyDescriptorIds)
                            {
                                using (var command = c.CreateCommand())
                                {
                                    command.Transaction = t;
                                    command.CommandText = updateSpectrumResultsPropertyDescriptors;
                                    command.Parameters.Add(new System.Data.SQLite.SQLiteParameter("@UpdatedPropertyDescriptorId", DbType.Guid) { Value = updatedPropertyDescriptorId });
                                    command.Parameters.Add(new System.Data.SQLite.SQLiteParameter("@OldPropertyDescriptorId", DbType.Guid) { Value = oldPropertyDescriptorId });
                                    command.ExecuteNonQuery();
                                }
                            }
                        }

                        var deleteOldPropertyDescriptors = "DELETE FROM PropertyDescriptor WHERE Id=@Id";
                        // Flattens every old-Id list into a single list. Distinct ensures each Id
                        // gets one DELETE even if it appeared in more than one list.
                        var allOldPropertyDescriptorGuids = oldPropertyDescriptorGuidToLookup.SelectMany(d => d.Value).Distinct().ToList();
                        foreach (var guid in allOldPropertyDescriptorGuids)
                        {
                            using (var command = c.CreateCommand())
                            {
                                command.Transaction = t;
                                command.CommandText = deleteOldPropertyDescriptors;
                                command.Parameters.Add(new System.Data.SQLite.SQLiteParameter("@Id", DbType.Guid) { Value = guid });
                                command.ExecuteNonQuery();
                            }
                        }
                    });
        }

        /// <summary>
        /// Holds the fixed values for the replacement descriptors. Id, MaxRange and Unit differ per
        /// descriptor and are instance properties. The columns that are the same for all three are
        /// static.
        /// </summary>
        private class LessMuntedPropertyDescriptor
        {
            /// <summary>
            /// The constructor is private, so NewProperties is the only place that creates
            /// instances.
            /// </summary>
            private LessMuntedPropertyDescriptor(Guid guid, int maxRange, string unit)
            {
                this.Id = guid;
                this.MaxRange = maxRange;
                this.Unit = unit;
            }

            public Guid Id { get; private set; }

            public int MaxRange { get; private set; }

            public string Unit { get; private set; }

            /// <summary>
            /// IsCustom, MinRange, IsMetadata and IsOptional are all 0 for every new descriptor.
            /// </summary>
            public static int IsCustom => 0;

            public static int MinRange => 0;

            public static int IsMetadata => 0;

            public static int IsOptional => 0;

            /// <summary>
            /// This is the text "null", not a C# null. Because the INSERT interpolates it without
            /// quotes, the statement receives the SQL NULL literal for DefaultValue.
            /// </summary>
            public static string DefaultValue => "null";

            public static ParentTypeEnum ParentType => ParentTypeEnum.Spectrum;

            public static TypeEnum DataType => TypeEnum.Numeric;

            /// <summary>
            /// Each key is the Name used both to find the existing duplicate rows and to name the
            /// new row. Each value carries that row's fixed Id, MaxRange and Unit.
            /// </summary>
            public static Dictionary<string, LessMuntedPropertyDescriptor> NewProperties => new Dictionary<string, LessMuntedPropertyDescriptor>
                                                                                                {
                                                                                                    {
                                                                                                        "BSE",
                                                                                                        new LessMuntedPropertyDescriptor(
                                                                                                        Guid.Parse("799C3BFA-7957-4F0F-B3ED-C97DAC48EEF5"),
                                                                                                        255,
                                                                                                        "BSE Intensity")
                                                                                                    },
                                                                                                    {
                                                                                                        "CountRate",
                                                                                                        new LessMuntedPropertyDescriptor(
                                                                                                        Guid.Parse("4A83048E-3598-4B73-867C-8A82B07CE063"),
                                                                                                        255,
                                                                                                        "Scaled kcps")
                                                                                                    },
                                                                                                    {
                                                                                                        "SpectralMatch",
                                                                                                        new LessMuntedPropertyDescriptor(
                                                                                                        Guid.Parse("6FB1CC7D-8E32-472E-9384-5B52FF73379A"),
                                                                                                        100,
                                                                                                        "Spectral Match %")
                                                                                                    }
                                                                                                };
        }
    }
}
