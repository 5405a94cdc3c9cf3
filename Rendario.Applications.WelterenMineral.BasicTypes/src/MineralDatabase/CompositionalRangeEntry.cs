/*
 * Holds one compositional range record of the mineral database: its id, a name and a colour per
 * reporting level, custom properties, an element assay, a density and a sort sequence. The
 * constructor keeps the name, colour and property dictionaries it receives instead of copying
 * them. It keeps the assay too when that is already a Dictionary. As a result, later edits through
 * UpdateColoursAndProperties also appear in the caller's colour and property dictionaries.
 * GetLabelAtLevel and ToString read names by level, so every level they ask for must be in the
 * name dictionary.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Utils.QSUtils;

namespace Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase
{
    public class CompositionalRangeEntry
    {
        private Dictionary<MineralDatabaseHierarchy.ReportingLevel, Color> _colour;
        public Dictionary<QSElement, double> _assay;

        public CompositionalRangeEntry(SolidSolutionCompositionalRangeId r, 
                                       Dictionary<MineralDatabaseHierarchy.ReportingLevel, string> nameHierarchy,
                                       Dictionary<MineralDatabaseHierarchy.ReportingLevel, Color> colorHierarcy,
                                       Dictionary<string, CustomMineralProperty> customProperties,
                                       IEnumerable<KeyValuePair<QSElement, double>> elementalAssay,
                                       double density,
                                       double sequenceNumber)
        {
            Id = r;

            Name = nameHierarchy;
            _colour = colorHierarcy;

            CustomProperties = customProperties;

            // The cast keeps the caller's dictionary instance when it is one; any other sequence
            // is turned into a new dictionary.
            _assay = elementalAssay as Dictionary<QSElement, double> ?? elementalAssay.ToDictionary();
            Density = density;
            Sequence = sequenceNumber;
        }

        public SolidSolutionCompositionalRangeId Id { get; }

        public IReadOnlyDictionary<MineralDatabaseHierarchy.ReportingLevel, string> Name { get; }

        /// <summary>
        /// Callers get a read-only view of the internal dictionary; only UpdateColoursAndProperties
        /// writes entries into it.
        /// </summary>
        public IReadOnlyDictionary<MineralDatabaseHierarchy.ReportingLevel, Color> Colour
        {
            get { return _colour; }
        }

        public Dictionary<string, CustomMineralProperty> CustomProperties { get; private set; }

        public IReadOnlyDictionary<QSElement, double> ElementalAssay
        {
            get { return _assay; }
        }

        /// <summary>
        /// Only a synthetic entry's labels below Class and Type are flagged as synthesised, which
        /// makes DecoratedName append an asterisk; Synthetic is always false, so no label here is.
        /// </summary>
        public EntryLabel GetLabelAtLevel(MineralDatabaseHierarchy.ReportingLevel level)
        {
            var synthesised = Synthetic && level != MineralDatabaseHierarchy.ReportingLevel.Class &&
                              level != MineralDatabaseHierarchy.ReportingLevel.Type;
            // Name[level] throws KeyNotFoundException when the name dictionary lacks that level.
            return new EntryLabel(Name[level], synthesised);
        }

        public double Sequence { get; set; }

        public bool Synthetic { get { return false; } }

        public double Density { get; private set; }

        /// <summary>
        /// Replaces the density with one computed for the sample.
        /// </summary>
        public void UpdateDensity(double density)
        {
            Density = density;
        }

        public override string ToString()
        {
            return string.Format("CompositionalRangeEntry: {0}", Name[MineralDatabaseHierarchy.ReportingLevel.CompositionalRange]);
        }

        private void UpdateColourIfValid(MineralDatabaseHierarchy.ReportingLevel level, Color? c)
        {
            // A null colour leaves that level's stored colour unchanged; a value adds or
            // overwrites the entry.
            if (c.HasValue)
            {
                _colour[level] = c.Value;
            }
        }

        /// <summary>
        /// Colours change only at levels given a value, density and sequence are always
        /// overwritten, and custom properties are merged by existing name. The assay is replaced
        /// only when one is passed. Example: a null class colour with a blue type colour changes
        /// the Type entry alone.
        /// </summary>
        public void UpdateColoursAndProperties(Color? classColour,
            Color? typeColour,
            Color? solidSolutionColour,
            Color? compositionalRangeColour,
            double density,
            double sequence,
            Dictionary<string, CustomMineralProperty> customProperties = null,
            IReadOnlyDictionary<QSElement, double> assay = null)
        {
            UpdateColourIfValid(MineralDatabaseHierarchy.ReportingLevel.Class, classColour);
            UpdateColourIfValid(MineralDatabaseHierarchy.ReportingLevel.Type, typeColour);
            UpdateColourIfValid(MineralDatabaseHierarchy.ReportingLevel.SolidSolution, solidSolutionColour);
            UpdateColourIfValid(MineralDatabaseHierarchy.ReportingLevel.CompositionalRange, compositionalRangeColour);

            Density = density;
            Sequence = sequence;

            if (customProperties != null)
            {
                // The loop runs over a copy of the keys, so the dictionary is not enumerated while
                // it is written. Only names already present are updated: with existing Hardness
                // and Magnetic and an argument holding Hardness and Lustre, Hardness is replaced,
                // Magnetic is kept and Lustre is ignored.
                foreach (var propName in CustomProperties.Keys.ToList())
                {
                    if (customProperties.ContainsKey(propName))
                    {
                        CustomProperties[propName] = customProperties[propName];
                    }
                }
            }

            if (assay != null)
            {
                // The whole assay is replaced with a new dictionary, so elements missing from the
                // argument are dropped.
                _assay = assay.ToDictionary();
            }
        }

        [Obsolete]
        public static CompositionalRangeEntry CreateAnonymousEntryForUnitTests(SolidSolutionCompositionalRangeId r)
        {
            // Every reporting level gets a name made of the level name followed by the id's
            // friendly string, so Name lookups succeed at any level.
            var nameHierarchy = EnumExtensions.GetValues<MineralDatabaseHierarchy.ReportingLevel>().ToDictionary(o => o, o => String.Format("{0}{1}", o.ToString(), r.AsFriendlyString()));
            var colorHierarcy = EnumExtensions.GetValues<MineralDatabaseHierarchy.ReportingLevel>().ToDictionary(o => o, o => Color.Red);
            var customProperties = new Dictionary<string, CustomMineralProperty>();
            var elementalAssay = new Dictionary<QSElement, double>();
            const double density = 1.5;
            const double sequence = 2.5;
            return new CompositionalRangeEntry(r, nameHierarchy, colorHierarcy, customProperties, elementalAssay, density, sequence);
        }
    }
}
