/*
 * Inserts a 'Certification' row into PropertyDescriptor with a fixed Id, but only when no row of
 * that name already exists. Running it against a database that has one leaves the table unchanged,
 * and rolling back is refused.
 */
using System;
using FluentMigrator;
using FluentMigrator.Builders.Create.Table;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    [Migration(201509031500)]
    public class AddCertificationPropertyIfMissing : Migration
    {
        public override void Up()
        {
            Execute.Sql(@"
INSERT INTO PropertyDescriptor (Id, Name, DataType, Unit, IsCustom, IsOptional, ParentType, IsMetadata, DefaultValue, MinRange, MaxRange)
SELECT '6371D28F-57AC-4F01-A49D-AD7E0A35C8BB', 'Certification', 1, '', 0, 0, 1, 0, null, null, null
WHERE NOT EXISTS (SELECT 1 FROM PropertyDescriptor WHERE Name = 'Certification');");
        }

        public override void Down()
        {
            throw new NotSupportedException();
        }
    }
}
