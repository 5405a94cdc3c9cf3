/*
 * Adds a non-null IsMetadata flag to PropertyDescriptor and marks three descriptors, found by
 * name, as metadata.
 */
using System;
using Rendario.Applications.WelterenMineral.Utils.Databases.Migrations;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    [FluentMigrator.Migration(201508061214)]
    public class AddIsMetadataPropertyDescriptor : MreMigration
    {
        public override void Up()
        {
            // The default fills the column for existing rows; SQLite needs one when adding a NOT
            // NULL column.
            Alter.Table("PropertyDescriptor")
                .AddColumn("IsMetadata")
                .AsBoolean()
                .NotNullable()
                .WithDefaultValue(false);

            // Matches the names as they stand before DensityCertificationProperties, which has a
            // higher version and so runs later, renames two of them.
            Execute.Sql("UPDATE PropertyDescriptor SET IsMetadata = '1' " +
                        "WHERE Id in (SELECT Id FROM PropertyDescriptor WHERE Name = 'TotalCounts' OR Name = 'DeadTime' OR Name = 'Mn FWHM');");
        }

        public override void Down()
        {
            throw new NotSupportedException();
        }
    }
}
