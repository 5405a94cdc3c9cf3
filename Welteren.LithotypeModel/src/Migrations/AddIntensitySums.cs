/*
 * Adds a double sum column to the particle table and to the particle image layer table, and cannot
 * be rolled back.
 */
using FluentMigrator;
using System;

namespace Welteren.LithotypeModel.Migrations
{
    [Migration(201407021009)]
    public class AddIntensitySums : Migration
    {
        #region Overrides
        public override void Up()
        {
            // The column is not nullable, so the default of zero fills rows that already exist.
            Alter.Table("Particle")
                .AddColumn("SumOfMineralIntensities").AsDouble().NotNullable().WithDefaultValue(0);

            Alter.Table("ParticleImageLayer")
                .AddColumn("SumOfIntensities").AsDouble().NotNullable().WithDefaultValue(0);
        }

        public override void Down()
        {
            throw new NotSupportedException();
        }
        #endregion
    }
}
