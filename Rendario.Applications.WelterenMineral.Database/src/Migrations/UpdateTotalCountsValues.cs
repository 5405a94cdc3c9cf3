/*
 * Recomputes each mineral reference spectrum's TotalCounts property as the sum of its stored
 * channel counts. A first pass reads each SpectrumProperty Id and its compressed counts into a
 * dictionary and disposes the reader. A second pass then runs one UPDATE per entry. Rolling back
 * is refused.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Utils.Databases.Migrations;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    [FluentMigrator.Migration(201508061127)]
    public class UpdateTotalCountsValues : MreMigration
    {
        public override void Up()
        {
            // quote() returns the Id as an SQL literal, so the UPDATE below can paste it straight
            // into its WHERE clause.
            string channelCountsSpectrumPropSql = @"SELECT DISTINCT quote('SpectrumProperty'.'Id'), 'MineralReferenceSpectra'.'ChannelCounts' from 'MineralReferenceSpectra', 'SpectrumProperty', 'PropertyDescriptor' WHERE 'SpectrumProperty'.'Spectrum_Id' = 'MineralReferenceSpectra'.'Id' AND 'SpectrumProperty'.'PropertyDescriptor_Id' = 'PropertyDescriptor'.'Id' AND 'PropertyDescriptor'.'Name' = 'TotalCounts'";

            var totalCountsBySpectrumProp = new Dictionary<string, int>();

            Execute.WithConnection((c, t) =>
            {
                using (var cmd = c.CreateCommand())
                {
                    cmd.Transaction = t;
                    cmd.CommandText = channelCountsSpectrumPropSql;
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            // GetBytes with a null buffer returns the field's length, which sizes
                            // the array that the next call fills.
                            var b = new byte[(int)r.GetBytes(1, 0, null, 0, int.MaxValue) - 1];
                            r.GetBytes(1, 0, b, 0, b.Length);
                            // The counts are unzipped into a list of ints and summed: counts 3, 5
                            // and 2 give 10. Sum is checked and throws OverflowException past
                            // int.MaxValue.
                            int totalCounts = GZip.Unzip<IReadOnlyList<int>>(b).Sum();
                            // Add throws if the same quoted Id appears twice.
                            totalCountsBySpectrumProp.Add(r.GetString(0), totalCounts);
                        }
                    }
                }
            });

            Execute.WithConnection((c, t) =>
            {
                foreach (var pair in totalCountsBySpectrumProp)
                {
                    var updateSql = "UPDATE SpectrumProperty SET ValueDouble = " + pair.Value + 
                        " WHERE Id = " + pair.Key;
                    using (var cmd = c.CreateCommand())
                    {
                        cmd.Transaction = t;
                        cmd.CommandText = updateSql;
                        cmd.ExecuteNonQuery();
                    }
                }
            });
        }

        public override void Down()
        {
            throw new NotSupportedException();
        }
    }
}
