/*
 * Adds DefaultChecked and SortOrder columns to ElementColours and restyles the palette named
 * 'Default'. Twelve listed atomic numbers keep their colours and all others turn white. Silicon
 * (14) is set to a cream colour in every palette, because that update has no palette filter.
 * Eleven of the twelve listed elements are marked DefaultChecked, and SortOrder puts the twelve
 * first, then the rest of 1–110 in ascending order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FluentMigrator;

namespace Rendario.Applications.WelterenMineral.Database.Migrations {
    [Migration(201510291606)]
    public class SetNonDefaultElementsToWhite : MreMigration
    {
        /// <summary>
        /// Only the Alter call uses this constant, and the raw SQL statements spell the table name
        /// out.
        /// </summary>
        private const string TableName = "ElementColours";

        public override void Up()
        {
            // add "default checked" and sort order columns
            Alter.Table(TableName)
                .AddColumn("DefaultChecked").AsBoolean().NotNullable()
                .WithDefaultValue(false)
                .AddColumn("SortOrder").AsInt32().NotNullable()
                .WithDefaultValue(1);

            // set elements to white
            Execute.Sql($@"UPDATE ElementColours SET colour='#FFFFFFFF' WHERE AtomicNumber NOT IN (11,12,13,14,15,16,19,20,22,25,26,40)
                                                              AND ElementPalette_id IN (SELECT Id FROM ElementPalette WHERE name='Default')");
            
            // set silicon to a cream colour
            Execute.Sql($@"UPDATE ElementColours SET colour='#FFC9C57C' WHERE AtomicNumber=14");

            // set other elements to "default check"
            Execute.Sql($@"UPDATE ElementColours SET DefaultChecked=1 WHERE AtomicNumber IN (11,12,13,15,16,19,20,22,25,26,40)
                                                              AND ElementPalette_id IN (SELECT Id FROM ElementPalette WHERE name='Default')");

            // The twelve listed elements take SortOrder 1–12 in list order, then the others follow
            // ascending. Atomic numbers 1–10 get 13–22, 17 gets 23, and 18 gets 24, so the last of
            // the 110 entries gets SortOrder 110.
            List<int> elementSortOrder = new List<int> { 11, 12, 13, 14, 15, 16, 19, 20, 22, 25, 26, 40 };
            var sorted = Enumerable.Range(1,110).Where(el => !elementSortOrder.Contains(el)).ToList();
            elementSortOrder.AddRange(sorted);

            var i = 1;
            foreach (var element in elementSortOrder)
            {
                // The post-increment assigns the current value before advancing, so one UPDATE
                // runs per element, 110 in total.
                Execute.Sql($@"UPDATE ElementColours SET SortOrder={i++} WHERE AtomicNumber = {element}
                                                              AND ElementPalette_id IN (SELECT Id FROM ElementPalette WHERE name='Default')");
            }
        }

        /// <summary>
        /// Rollback is not supported, so the added columns and changed colours stay in place.
        /// </summary>
        public override void Down()
        {
            throw new NotSupportedException();
        }
    }
}
