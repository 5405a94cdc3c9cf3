/*
 * Flags the property descriptor named 'Certification' as metadata by setting IsMetadata to '1'
 * with a raw SQL command on the migration's connection. If no descriptor has that name, no rows
 * change.
 */
using FluentMigrator;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    [Migration(201509111715)]
    public class CertificationIsMetadata : MreMigration
    {
        public override void Up()
        {
            Execute.WithConnection((c, t) =>
            {
                using (var command = c.CreateCommand())
                {
                    command.CommandText = @"UPDATE PropertyDescriptor SET IsMetadata = '1' where Name = 'Certification';";
                    command.ExecuteNonQuery();
                }
            });
        }

        public override void Down()
        {
            throw new System.NotImplementedException();
        }
    }
}
