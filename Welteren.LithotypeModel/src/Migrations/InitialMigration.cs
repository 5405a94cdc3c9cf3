/*
 * Creates the starting schema of four tables: classifications with a name and creation date,
 * particles with a ClassificationId Guid, image layers stored as compressed binary per particle,
 * and minerals grouped by a MineralListId Guid. Down drops all four in the reverse order of
 * creation.
 */
using FluentMigrator;

namespace Welteren.LithotypeModel.Migrations
{
    [Migration(201406201541)]
    public class InitialMigration : Migration
    {
        #region Overrides
        public override void Up()
        {
            Create.Table("Classification")
                .WithColumn("Id").AsGuid().PrimaryKey()
                .WithColumn("Name").AsString().NotNullable()
                .WithColumn("CreationDate").AsDateTime().NotNullable();

            Create.Table("Particle")
                .WithColumn("Id").AsGuid().PrimaryKey()
                .WithColumn("ClassificationId").AsGuid();

            Create.Table("ParticleImageLayer")
                .WithColumn("ParticleId").AsGuid().PrimaryKey()
                .WithColumn("LayerKey").AsString().PrimaryKey()
                .WithColumn("CompressedImageData").AsBinary().NotNullable()
                .WithColumn("Discriminator").AsString().NotNullable();

            Create.Table("Mineral")
                .WithColumn("Id").AsGuid().PrimaryKey()
                .WithColumn("MineralListId").AsGuid().NotNullable()
                .WithColumn("Name").AsString().NotNullable();
        }

        public override void Down()
        {
            // Reverse of creation order.
            Delete.Table("Mineral");
            Delete.Table("ParticleImageLayer");
            Delete.Table("Particle");
            Delete.Table("Classification");
        }
        #endregion
    }
}
