/*
 * Replaces full English element names in the ElementSymbol column of MineralComponent and
 * ElementalVariation with element symbols. A dictionary maps each spelled-out name to the element
 * fetched from QSPeriodicTable by atomic number. For every entry, one UPDATE per table rewrites
 * the rows whose value equals that name. Rows that already hold a symbol, or a name absent from
 * the dictionary, are left unchanged.
 */
using FluentMigrator;
using Rendario.Applications.WelterenMineral.Utils.QSUtils;
using Rendario.Applications.WelterenMineral.Utils.Databases;
using System;
using System.Collections.Generic;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    [Migration(201507131225)]
    public class ElementNameToSymbol : MreMigration
    {
        public override void Up()
        {
            // Keys must match the stored text exactly, including spellings such as 'Aluminium' and
            // 'Sulfur', since = in SQLite compares case-sensitively by default; Add throws if a
            // name is listed twice.
            var dict = new Dictionary<string, QSElement>();
            dict.Add("Aluminium", QSPeriodicTable.GetElement(13));
            dict.Add("Magnesium", QSPeriodicTable.GetElement(12));
            dict.Add("Sodium", QSPeriodicTable.GetElement(11));
            dict.Add("Hydrogen", QSPeriodicTable.GetElement(1));
            dict.Add("Oxygen", QSPeriodicTable.GetElement(8));
            dict.Add("Titanium", QSPeriodicTable.GetElement(22));
            dict.Add("Silicon", QSPeriodicTable.GetElement(14));
            dict.Add("Carbon", QSPeriodicTable.GetElement(6));
            dict.Add("Potassium", QSPeriodicTable.GetElement(19));
            dict.Add("Calcium", QSPeriodicTable.GetElement(20));
            dict.Add("Iron", QSPeriodicTable.GetElement(26));
            dict.Add("Manganese", QSPeriodicTable.GetElement(25));
            dict.Add("Uranium", QSPeriodicTable.GetElement(92));
            dict.Add("Zirconium", QSPeriodicTable.GetElement(40));
            dict.Add("Phosphorus", QSPeriodicTable.GetElement(15));
            dict.Add("Nickel", QSPeriodicTable.GetElement(28));
            dict.Add("Chlorine", QSPeriodicTable.GetElement(17));
            dict.Add("Barium", QSPeriodicTable.GetElement(56));
            dict.Add("Samarium", QSPeriodicTable.GetElement(62));
            dict.Add("Ytterbium", QSPeriodicTable.GetElement(70));
            dict.Add("Thorium", QSPeriodicTable.GetElement(90));
            dict.Add("Gadolinium", QSPeriodicTable.GetElement(64));
            dict.Add("Zinc", QSPeriodicTable.GetElement(30));
            dict.Add("Dysprosium", QSPeriodicTable.GetElement(66));
            dict.Add("Fluorine", QSPeriodicTable.GetElement(9));
            dict.Add("Lanthanum", QSPeriodicTable.GetElement(57));
            dict.Add("Sulfur", QSPeriodicTable.GetElement(16));
            dict.Add("Hafnium", QSPeriodicTable.GetElement(72));
            dict.Add("Vanadium", QSPeriodicTable.GetElement(23));
            dict.Add("Strontium", QSPeriodicTable.GetElement(38));
            dict.Add("Chromium", QSPeriodicTable.GetElement(24));
            dict.Add("Tin", QSPeriodicTable.GetElement(50));
            dict.Add("Cerium", QSPeriodicTable.GetElement(58));
            dict.Add("Neodymium", QSPeriodicTable.GetElement(60));
            dict.Add("Boron", QSPeriodicTable.GetElement(5));
            dict.Add("Erbium", QSPeriodicTable.GetElement(68));
            dict.Add("Praseodymium", QSPeriodicTable.GetElement(59));
            dict.Add("Yttrium", QSPeriodicTable.GetElement(39));

            // Placeholder {1} appears twice, so the column name lands in both SET and WHERE; the
            // CR/LF and spaces only lay out the SQL text. Symbol and name are wrapped in single
            // quotes as text literals.
            Func<string, string, string, string> sql = (tableName, symbol, name) => string.Format(
                  "UPDATE {0}\r\n                                SET {1} = '{2}'\r\n                                WHERE {1} = '{3}'", tableName, "ElementSymbol", symbol, name);

            // For Iron, element 26, this yields UPDATE MineralComponent SET ElementSymbol =
            // '<symbol of element 26>' WHERE ElementSymbol = 'Iron', then the same for
            // ElementalVariation.
            foreach (var item in dict)
            {
                Execute.Sql(sql("MineralComponent", item.Value.Symbol, item.Key));
                Execute.Sql(sql("ElementalVariation", item.Value.Symbol, item.Key));
            }

        }
    }
}
