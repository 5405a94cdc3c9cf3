/*
 * Migration that replaces pure white element colours in ElementColours with generated colours,
 * resets which elements are checked by default, and renumbers the element sort order. Up first
 * queues the DefaultChecked updates. Then, on one connection and transaction, it finds the white
 * elements, generates a colour table from a fixed seed, writes colours only for those elements,
 * and rewrites SortOrder. The rewritten order puts noble gases and unstable, undetectably light or
 * very heavy elements after the rest. The element groups are built once per instance and shared by
 * the colour and sort steps.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Drawing;
using System.Linq;
using FluentMigrator;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Utils.Databases;
using Rendario.Applications.WelterenMineral.Utils.QSUtils;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    [Migration(201908051022)]
    public class ChangeWhiteElementsToColour : MreMigration
    {
        /// <summary>
        /// Size of the colour table, which is indexed directly by atomic number, so indices run
        /// from 0 to 92.
        /// </summary>
        private const Int32 Np = 93;
        private readonly HashSet<Int32> NobleGasses = new HashSet<int>
            {
                GetAtomicNumber("He"), GetAtomicNumber("Ne"), GetAtomicNumber("Ar"), GetAtomicNumber("Kr"),
                GetAtomicNumber("Xe"), GetAtomicNumber("Rn")
            };

        private readonly HashSet<Int32> ElementsWithNoStableIsotopes = new HashSet<int>
            {
                GetAtomicNumber("Tc"), GetAtomicNumber("Pm"), GetAtomicNumber("Po"), GetAtomicNumber("At"),
                GetAtomicNumber("Fr"), GetAtomicNumber("Ra"), GetAtomicNumber("Ac")
            };

        private readonly HashSet<Int32> ElementsTooLightToBeDetactableWithEds = new HashSet<int>
            {
                GetAtomicNumber("H"), GetAtomicNumber("He"), GetAtomicNumber("Li"), GetAtomicNumber("Be"),
                GetAtomicNumber("B")
            };

        /// <summary>
        /// Fixed colours, copied over the generated ones once generation is done, so these elements
        /// get them whatever the random draws give.
        /// </summary>
        private readonly Dictionary<int, Color> SpecificElementColours = new Dictionary<int, Color>
            {
                {GetAtomicNumber("C"), Color.FromArgb(0x33, 0x33, 0x33)}, {GetAtomicNumber("Au"), Color.Gold}
            };

        /// <summary>
        /// Enumerable.Range takes a start and a count, so this holds the 100 values 93 through 192.
        /// </summary>
        private readonly IEnumerable<Int32> ElementsTooHeavyToExistInMinerals = Enumerable.Range(93, 100);

        /// <summary>
        /// Union of the four exclusion groups, used by BuildSortOrder to decide which elements go
        /// to the end; it is filled in the constructor because a field initializer cannot read
        /// other instance fields.
        /// </summary>
        private readonly HashSet<int> ElementsToPutAtEnd;

        /// <summary>
        /// Given to noble gases and elements without stable isotopes in the generated table instead
        /// of a random colour.
        /// </summary>
        private static readonly Color UnassignedElementColourFromDukeNukemPink = Color.Magenta;
        
        /// <summary>
        /// These are the elements which we thought might be enabled in QEMSCAN Maps 8.0
        /// </summary>
        private readonly List<Int32> DefaultEnabledElements = new List<int>
        {
            GetAtomicNumber("Na"), GetAtomicNumber("Mg"), GetAtomicNumber("Al"), GetAtomicNumber("Si"), 
            GetAtomicNumber("P"), GetAtomicNumber("S"), 
            GetAtomicNumber("K"), GetAtomicNumber("Ca"), GetAtomicNumber("Ti"), GetAtomicNumber("Mn"), 
            GetAtomicNumber("Fe"), GetAtomicNumber("Zr"),
            GetAtomicNumber("Cr"), GetAtomicNumber("Mn"), GetAtomicNumber("Co"), 
            GetAtomicNumber("Ni"), GetAtomicNumber("Cu"), GetAtomicNumber("Zn"),
            GetAtomicNumber("Y"), GetAtomicNumber("Pd"), GetAtomicNumber("Ag"), GetAtomicNumber("Ba"), 
            GetAtomicNumber("Pt"), GetAtomicNumber("Au"), GetAtomicNumber("Pb")
        };

        public override void Up()
        {
            // Queued before the connection work below, and it touches only the DefaultChecked
            // column.
            UpdateDefaultCheckedToIncludeMetals();
            
            Execute.WithConnection((c, t) =>
            {
                // I know this will work right now because I know the database version we're migrating is using a set random seed.
                HashSet<Int32> elementsToUpdate = FindWhiteElements(c, t);
                Color[] randomElementColours = GenerateRandomElementColours();
                WriteNewColours(c, t, elementsToUpdate, randomElementColours);
                UpdateElementSortOrder(c,t);

            });
        }

        private void UpdateDefaultCheckedToIncludeMetals()
        {
            // Clearing every row first means that only the listed elements end up checked; listed
            // numbers with no row in the table are simply not matched by the IN filter.
            String clearDefaults = "UPDATE ElementColours SET DefaultChecked=0;";
            String setNewDefaults = "UPDATE ElementColours SET DefaultChecked=1 WHERE AtomicNumber IN (" +
                                    string.Join(",", DefaultEnabledElements) +
                                    ")";
            Execute.Sql(clearDefaults);
            Execute.Sql(setNewDefaults);
        }

        private void UpdateElementSortOrder(IDbConnection c, IDbTransaction t)
        {
            // Keys are atomic numbers and values are new positions; rows whose atomic number is
            // not a key keep their old SortOrder.
            foreach (var pair in BuildSortOrder(c, t))
            {
                Int32 counter = pair.Key;
                Int32 sortOrder = pair.Value;
                using (IDbCommand u = c.CreateCommand())
                {
                    u.Transaction = t;
                    u.CommandText = "UPDATE ElementColours SET SortOrder=@order WHERE AtomicNumber=@AtomicNumber";
                    u.Parameters.Add(new SQLiteParameter("@order", DbType.Int32){Value = sortOrder});
                    u.Parameters.Add(new SQLiteParameter("@AtomicNumber", DbType.Int32){Value = counter});
                    u.ExecuteNonQuery();
                }
            }
        }

        private Dictionary<Int32, Int32> BuildSortOrder(IDbConnection c, IDbTransaction t)
        {
            Int32 maxAtomicNumber;
            using (IDbCommand u = c.CreateCommand())
            {
                u.Transaction = t;
                u.CommandText = "SELECT MAX(AtomicNumber) FROM ElementColours";
                Object o = u.ExecuteScalar();
                // SQLite returns MAX as a 64-bit integer, and as DBNull on an empty table, which
                // fails the type test and falls back to 92.
                if (o != null && o is Int64)
                {
                    maxAtomicNumber = (Int32) ((long) o);
                }
                else
                {
                    maxAtomicNumber = 92;
                }
            }

            var sortOrder = new Dictionary<Int32, Int32>();
            var orderCounter = 0;

            // First pass numbers the ordinary elements in atomic order, and both loops stop below
            // maxAtomicNumber. For example, with a maximum of 6 and element 2 in the end set, this
            // gives 1→0, 3→1, 4→2, 5→3.
            for (Int32 i = 1; i < maxAtomicNumber; i++)
            {
                if (!ElementsToPutAtEnd.Contains(i))
                {
                    sortOrder[i] = orderCounter++;
                }
            }

            // Second pass hands the remaining positions, again in atomic order, to the elements
            // the first pass skipped, so in the example above 2→4.
            for (Int32 i = 1; i < maxAtomicNumber; i++)
            {
                if (!sortOrder.ContainsKey(i))
                {
                    sortOrder[i] = orderCounter++;
                }
            }

            return sortOrder;
        }

        private void WriteNewColours(IDbConnection c, IDbTransaction t, HashSet<int> elementsToUpdate, Color[] randomElementColours)
        {
            // Only atomic numbers found white are rewritten; rows holding any other colour keep
            // it.
            foreach (int element in elementsToUpdate)
            {
                // Atomic numbers of 93 or more fall outside the generated table and stay white.
                if (element < randomElementColours.Length)
                {
                    var newColour = randomElementColours[element].ToHexString();
                    using (var u = c.CreateCommand())
                    {
                        u.Transaction = t;
                        u.CommandText = "UPDATE ElementColours SET Colour=@Colour WHERE AtomicNumber=@AtomicNumber";
                        u.Parameters.Add(new SQLiteParameter("@Colour", DbType.String){Value = newColour});
                        u.Parameters.Add(new SQLiteParameter("@AtomicNumber", DbType.Int32){Value = element});
                        u.ExecuteNonQuery();
                    }
                }
            }
        }

        private Color[] GenerateRandomElementColours()
        {
            var random = new Random(12345678); // We do not need secure random numbers for this program. It can just be random.
            var elementColours = new Color[Np];
            for (int i = 0; i < Np; i++)
            {
                // All three draws happen for every index, masked or not, so each element's colour
                // depends only on its position in the fixed-seed sequence. Hue spans 0 to 360,
                // saturation 0.6 to 1.0, and luminance 0.2 to just under 0.7.
                Single hue = (Single) (random.NextDouble() * 360);
                Single saturation = (Single) (random.NextDouble() * 0.4d + 0.6d);
                Single luminance = (Single) (random.NextDouble() * 0.49999999999999994d + 0.2d);
                elementColours[i] = SkipElementColour(i)
                    ? UnassignedElementColourFromDukeNukemPink
                    : ColorExtensions.ColorFromAhsb(hue, saturation, luminance);
            }

            // Runs after generation, so the fixed colours replace whatever was drawn at those
            // indices.
            OverwriteSpecificElementColours(elementColours);

            return elementColours;
        }

        private void OverwriteSpecificElementColours(Color[] elementColours)
        {
            foreach (var colour in SpecificElementColours)
            {
                elementColours[colour.Key] = colour.Value;
            }
        }

        private Boolean SkipElementColour(Int32 atomicNumber)
        {
            // Only noble gases and elements without stable isotopes are masked; the light and very
            // heavy groups still get random colours and only affect the sort order.
            return NobleGasses.Contains(atomicNumber) || ElementsWithNoStableIsotopes.Contains(atomicNumber);
        }

        private HashSet<Int32> FindWhiteElements(IDbConnection c, IDbTransaction t)
        {
            var elementsToUpdate = new HashSet<int>();
            using (IDbCommand u = c.CreateCommand())
            {
                u.Transaction = t;
                // Exact string comparison, so white stored in any other spelling is not selected.
                u.CommandText = "SELECT AtomicNumber FROM ElementColours WHERE Colour='#FFFFFFFF'";
                using (IDataReader r = u.ExecuteReader())
                {
                    while (r.Read())
                    {
                        int element = r.GetInt32(0);
                        elementsToUpdate.Add(element);
                    }
                }
            }

            return elementsToUpdate;
        }

        private static Int32 GetAtomicNumber(String symbol)
        {
            return QSPeriodicTable.GetElement(symbol).AtomicNumber;
        }

        public override void Down()
        {
            throw new NotImplementedException();
        }


        /// <summary>
        /// Combines the exclusion groups into one set; an element in two groups, such as helium,
        /// which is both noble and too light, appears once in the HashSet.
        /// </summary>
        public ChangeWhiteElementsToColour()
        {
            ElementsToPutAtEnd = new HashSet<int>(NobleGasses.Concat(ElementsWithNoStableIsotopes)
                .Concat(ElementsTooLightToBeDetactableWithEds).Concat(ElementsTooHeavyToExistInMinerals));
        }
    }
}
