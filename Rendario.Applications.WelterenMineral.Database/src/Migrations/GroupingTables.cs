/*
 * Creates the reporting grouping schema: secondary lists, groups that each belong to one list, and
 * entries that link a group to solid solution compositional ranges. Cascading foreign keys remove
 * a list's groups, and a group's or range's entries, when the parent row is deleted or its key
 * changes. This migration is not reversible.
 */
using FluentMigrator;
using System;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    [Migration(202002110900)]
    public class GroupingTables : MreMigration
    {
        public override void Up()
        {
            Create.Table("ReportingSecondaryList")
                .WithColumn("Id").AsGuid().PrimaryKey().NotNullable()
                .WithColumn("DisplayName").AsString().NotNullable();

            MreCreate.MreTable("ReportingGroup")
                .WithColumn("Id").AsGuid().PrimaryKey().NotNullable()
                .WithColumn("ReportingSecondaryListId").AsGuid().NotNullable()
                .SQLiteForeignKey("fk_ReportingSecondaryListId", null, "ReportingSecondaryList", "Id")
                .OnDeleteOrUpdate(System.Data.Rule.Cascade)
                .WithColumn("DisplayName").AsString().NotNullable()
                .WithColumn("Colour").AsString().Nullable();

            // Both columns are marked as primary key, which forms a composite key, so a range can
            // appear at most once in a given group.
            MreCreate.MreTable("ReportingGroupEntry")
                .WithColumn("ReportingGroupId").AsGuid().PrimaryKey()
                .SQLiteForeignKey("fk_ReportingGroupId", null, "ReportingGroup", "Id")
                .OnDeleteOrUpdate(System.Data.Rule.Cascade)
                .WithColumn("SolidSolutionCompositionalRangeId").AsGuid().PrimaryKey()
                .SQLiteForeignKey("fk_SolidSolutionCompositionalRangeId", null, "SolidSolutionCompositionalRange", "Id")
                .OnDeleteOrUpdate(System.Data.Rule.Cascade);
        }

        public override void Down()
        {
            throw new NotSupportedException();
        }
    }
}
