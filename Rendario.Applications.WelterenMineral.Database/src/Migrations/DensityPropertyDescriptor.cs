using System;
using System.Data;
using System.Data.SQLite;
using FluentMigrator;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    /// <summary>
    /// The mineral property 'Density' (g/cm3, 0 to 23, default 0: the range and default DensityCertificationProperties
    /// and DefaultValueForDensity give it), which the recipe loader requires of every mineral; added where missing.
    /// </summary>
    [Migration(202103011300)]
    public class DensityPropertyDescriptor : Migration
    {
        private static readonly Guid DensityId = new Guid("5B1E2C4D-8F3A-4E6B-9C7D-1A2B3C4D5E6F");

        public override void Up()
        {
            Execute.WithConnection((c, t) =>
            {
                using (var command = c.CreateCommand())
                {
                    command.Transaction = t;
                    command.CommandText = @"
INSERT INTO PropertyDescriptor (Id, Name, DataType, Unit, IsCustom, IsOptional, ParentType, IsMetadata, DefaultValue, MinRange, MaxRange)
SELECT @id, 'Density', 2, 'g/cm3', 0, 0, 0, 0, '0', '0', '23'
WHERE NOT EXISTS (SELECT 1 FROM PropertyDescriptor WHERE Name = 'Density');";
                    command.Parameters.Add(new SQLiteParameter("@id", DbType.Guid) { Value = DensityId });
                    command.ExecuteNonQuery();
                }
            });
        }

        public override void Down()
        {
            throw new NotSupportedException();
        }
    }
}
