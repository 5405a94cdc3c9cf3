/*
 * Holds one mineral's database record. Names are kept at four levels (Class, Type, Mineral,
 * Species), and each level has its own colour. The record also carries custom properties, an
 * elemental assay, an optional reference spectrum, and synthetic and long-acquisition flags. Names
 * and flags are fixed at construction. Update can later replace colours, the values of existing
 * custom properties, and the assay. The constructor's group argument and the Group property both
 * map to the Type level.
 */
namespace Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Linq;

    using Rendario.Applications.WelterenMineral.BasicTypes.Models;
    using Rendario.Applications.WelterenMineral.Utils;
    using Rendario.Applications.WelterenMineral.Utils.QSUtils;

    using ClassificationLevel = Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase.MineralDatabaseHierarchy.ClassificationLevel;

    public class MineralDatabaseEntry
    {
        /// <summary>
        /// Kept as a mutable dictionary so Update can change single levels, and exposed to callers
        /// only as read-only through Colour.
        /// </summary>
        private Dictionary<ClassificationLevel, Color> _colour;

        public MineralDatabaseEntry(
            MineralId mineralId,
            int sequence,
            string @class,
            string group,
            string mineral,
            string mineralVariety,
            Color classColour, 
            Color groupColour, 
            Color mineralColour, 
            Color mineralVarietyColour, 
            Dictionary<string, CustomMineralProperty> customProperties,
            IEnumerable<KeyValuePair<QSElement, double>> elementalAssay,
            MineralReferenceSpectrum mineralReferenceSpectrum,
            bool synthetic,
            bool longAcquistion)
        {
            this.Id = mineralId;
            this.Sequence = sequence;
            this.CustomProperties = customProperties;
            this.Synthetic = synthetic;
            this.ElementalAssay = elementalAssay.ToDictionary();
            this.LongAcquistion = longAcquistion;

            // All four levels are always filled, so the Class, Group, Mineral and Species lookups
            // cannot miss a key, though a name value may still be null.
            this.Name =
                new Dictionary<ClassificationLevel, string>
                    {
                        { ClassificationLevel.Class, @class },
                        { ClassificationLevel.Type, group },
                        { ClassificationLevel.Mineral, mineral },
                        { ClassificationLevel.Species, mineralVariety }
                    };

            this._colour =
                new Dictionary<ClassificationLevel, Color>()
                    {
                        { ClassificationLevel.Class, classColour },
                        { ClassificationLevel.Type, groupColour },
                        { ClassificationLevel.Mineral, mineralColour },
                        { ClassificationLevel.Species, mineralVarietyColour }
                    };
            this.MineralReferenceSpectrum = mineralReferenceSpectrum;

            if (this.MineralReferenceSpectrum != null)
            {
                if (!this.MineralReferenceSpectrum.MnFWHMKv.HasValue)
                {
                    this.MineralReferenceSpectrum = mineralReferenceSpectrum;
                }
            }
        }

        public override string ToString()
        {
            return $"{this.Species} - ({this.Class}-{this.Group}-{this.Mineral}";
        }

        public MineralId Id { get; private set; }

        public int Sequence { get; }

        public IReadOnlyDictionary<ClassificationLevel, string> Name { get; }

        public IReadOnlyDictionary<ClassificationLevel, Color> Colour => this._colour;

        public string Class => this.Name[ClassificationLevel.Class];

        /// <summary>
        /// Reads the Type level, which is where the constructor's group argument is stored.
        /// </summary>
        public string Group => this.Name[ClassificationLevel.Type];

        public string Mineral => this.Name[ClassificationLevel.Mineral];

        public string Species => this.Name[ClassificationLevel.Species];

        public MineralReferenceSpectrum MineralReferenceSpectrum { get; }

        public Dictionary<string, CustomMineralProperty> CustomProperties { get; private set; }

        /// <summary>
        /// Gets a value indicating whether this mineral is classified as "Synthetic"
        /// </summary>
        public bool Synthetic { get; private set; }

        public bool LongAcquistion { get; private set;  }

        /// <summary>
        /// Both the getter and the setter need a "Density" key in CustomProperties whose value is a
        /// CustomNumericMineralProperty. A missing key throws KeyNotFoundException and any other
        /// type throws InvalidCastException.
        /// </summary>
        public double Density
        {
            set => this.DensityProperty.Value = value;
            get => this.DensityProperty.Value.Value;
        }

        public CustomNumericMineralProperty DensityProperty => (CustomNumericMineralProperty)this.CustomProperties["Density"];

        public IReadOnlyDictionary<QSElement, double> ElementalAssay { get; private set; }

        public EntryLabel GetLabelAtLevel(ClassificationLevel level)
        {
            // bonded is true only for the Mineral and Species levels, and false for Class and
            // Type.
            bool bonded = level != ClassificationLevel.Class && level != ClassificationLevel.Type;
            return new EntryLabel(this.Name[level], bonded);
        }

        public Color GetColourAtLevel(ClassificationLevel level)
        {
            return this.Colour[level];
        }

        /// <summary>
        /// A null argument leaves that part of the record unchanged. Colours are checked and
        /// replaced one level at a time, so passing only mineralColour changes just the Mineral
        /// level.
        /// </summary>
        public void Update(
            Color? classColour, 
            Color? typeColour, 
            Color? mineralColour, 
            Color? mineralVarietyColour, 
            Dictionary<string, CustomMineralProperty> customProperties, 
            IReadOnlyDictionary<QSElement, double> assay)
        {

            this.UpdateColourIfValid(ClassificationLevel.Class, classColour);
            this.UpdateColourIfValid(ClassificationLevel.Type, typeColour);
            this.UpdateColourIfValid(ClassificationLevel.Mineral, mineralColour);
            this.UpdateColourIfValid(ClassificationLevel.Species, mineralVarietyColour);

            // Only update the ones that are in our custom properties ( so we don't bring in any invalid ones )
            if (customProperties != null)
            {
                // Only keys this entry already has are replaced, and extra keys in the argument
                // are ignored. The keys are copied to a list first so the loop does not enumerate
                // the dictionary it writes to.
                foreach (var property in this.CustomProperties.Keys.ToList())
                {
                    if (customProperties.ContainsKey(property))
                    {
                        this.CustomProperties[property] = customProperties[property];
                    }
                }
            }

            if (assay != null)
            {
                // Stores the given dictionary object itself rather than a copy.
                this.ElementalAssay = assay;
            }
        }

        private void UpdateColourIfValid(ClassificationLevel level, Color? c)
        {
            if (c.HasValue)
            {
                this._colour[level] = c.Value;
            }
        }
    }
}
