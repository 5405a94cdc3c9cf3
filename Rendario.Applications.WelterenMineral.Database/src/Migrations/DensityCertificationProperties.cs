/*
 * Sets a range of 0 to 23 on the 'Density' descriptor and replaces six run-together descriptor
 * names with spaced names. It then runs one further step on the open connection.
 */
using System;
using Rendario.Applications.WelterenMineral.Utils.Databases.Migrations;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    [FluentMigrator.Migration(201508311007)]
    public class DensityCertificationProperties : MreMigration
    {
        public override void Up()
        {
            // Each UPDATE matches by the exact old name, so a descriptor that is absent or already
            // renamed is left alone and the statement affects no rows.
            Execute.Sql("UPDATE PropertyDescriptor SET MinRange = '0', MaxRange = '23' WHERE Name = 'Density';");
            Execute.Sql("UPDATE PropertyDescriptor SET Name = 'Detector angle' WHERE Name = 'DetectorAngle';");
            Execute.Sql("UPDATE PropertyDescriptor SET Name = 'Acquisition date' WHERE Name = 'AcquisitionDate';");
            Execute.Sql("UPDATE PropertyDescriptor SET Name = 'Beam current' WHERE Name = 'BeamCurrent';");
            Execute.Sql("UPDATE PropertyDescriptor SET Name = 'Dead time' WHERE Name = 'DeadTime';");
            Execute.Sql("UPDATE PropertyDescriptor SET Name = 'Total counts' WHERE Name = 'TotalCounts';");
            Execute.Sql("UPDATE PropertyDescriptor SET Name = 'Unique ID' WHERE Name = 'UniqueID';");

            // Runs with this migration's connection and transaction, after the renames above.
            Execute.WithConnection((c, t) => FixTextGuidCertificationRecord.AddBinaryCertificationGuidIfNotExists(c, t));
        }

        public override void Down()
        {
            throw new NotSupportedException();
        }
    }
}
