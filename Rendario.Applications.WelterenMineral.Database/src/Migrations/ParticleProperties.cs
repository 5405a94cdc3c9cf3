/*
 * Creates the ParticleProperty table, with a Guid key, a foreign key to Particles.Id and an area
 * column in square microns; Down is not supported.
 */
using Rendario.Applications.WelterenMineral.Utils.Databases.Migrations;
using FluentMigrator;
using System;
using System.Data;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    [Migration(201805301200)]
    public class ParticleProperties : MreMigration
    {
        public override void Up()
        {
            var ss = MreCreate.MreTable("ParticleProperty");
            ss.WithColumn("Id").AsGuid().PrimaryKey();
            // Cascade on the Particles link means deleting a particle also deletes its property
            // rows.
            ss.SQLiteForeignKey("fk_Particles", null, "Particles", "Id").OnDeleteOrUpdate(Rule.Cascade);
            ss.WithColumn("AreaMicronsSq").AsDouble();
        }

        public override void Down()
        {
            throw new NotSupportedException();
        }
    }
}
