namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    using System.Data;

    using FluentMigrator;

    /// <summary>
    /// Adding a grain property table and a pixel count for particle properties.  
    /// </summary>
    [Migration(201812120840)]
    public class GrainProperties : MreMigration
    {
        /// <summary>
        /// Performs the forward database migration.
        /// </summary>
        public override void Up()
        {
            var table = this.MreCreate.MreTable("GrainProperty");
            table.WithColumn("Id").AsGuid().PrimaryKey();
            // Deleting or changing a grain's Id cascades to its property rows, so they never
            // outlive the grain.
            table.SQLiteForeignKey("fk_Grains", referencedTable: "Grains", primaryColumns: "Id").OnDeleteOrUpdate(Rule.Cascade);
            table.WithColumn("PixelCount").AsDouble();
            table.WithColumn("AreaMicronsSq").AsDouble();

            // The new column is nullable, so particle rows that already exist keep a null pixel
            // count.
            this.Alter.Table("ParticleProperty").AddColumn("PixelCount").AsDouble().Nullable();
        }
    }
}
