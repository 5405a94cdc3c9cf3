/*
 * Adds a Position column to Mineral and numbers minerals 0, 1, 2 and onward in the order of their
 * category's CategoryId.
 */
using FluentMigrator;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    [Migration(201509081625)]
    public class MineralOrder : MreMigration
    {
        public override void Up()
        {
            Alter.Table("Mineral")
                .AddColumn("Position").AsInt32().NotNullable().WithDefaultValue(0);

            Execute.WithConnection((c, t) =>
            {
                var mineralIds = new System.Collections.Generic.List<string>();
                using (var command = c.CreateCommand())
                {
                    // quote() returns each id as an SQL literal for direct use in the UPDATE. A
                    // mineral in several categories is returned once per category.
                    command.CommandText = @"select quote(Mineral.Id) from Category, MineralCategories, Mineral
                                            where Category.Id = MineralCategories.Category_Id
                                            and MineralCategories.Mineral_Id = Mineral.Id
                                            order by Category.CategoryId";
                    using (var read = command.ExecuteReader())
                    {
                        while (read.Read())
                        {
                            mineralIds.Add(read.GetString(0));
                        }
                    }
                }

                // Positions follow the read order, and when a mineral appears more than once, the
                // index from its last row is the one that stays. Minerals without a category keep
                // the default 0. Ties in CategoryId have no defined order.
                int i = 0;
                foreach (var mineralId in mineralIds)
                {
                    using (var command = c.CreateCommand())
                    {
                        command.CommandText = string.Format("UPDATE Mineral SET Position = '{0}' where Id = {1};", i, mineralId);
                        command.ExecuteNonQuery();
                    }
                    i++;
                }
            });
        }

        public override void Down()
        {
            throw new System.NotImplementedException();
        }
    }
}
