/*
 * Pairs a variation id and description with a reference mineral entry, whose colour and custom
 * properties it reads live on each access.
 */
namespace Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase
{
    using System.Collections.Generic;
    using System.Drawing;

    public class MineralDatabaseVariation
    {
        public MineralVariationId Id { get; private set; }
        public string Description { get; private set; }

        public MineralDatabaseEntry ReferenceMineralEntry { get; private set; }
        /// <summary>
        /// Uses the reference entry's Type-level colour, so an Update on that entry shows here
        /// immediately.
        /// </summary>
        public Color Colour => this.ReferenceMineralEntry.GetColourAtLevel(MineralDatabaseHierarchy.ClassificationLevel.Type);
        /// <summary>
        /// Returns the reference entry's own dictionary, so changes made through either object are
        /// visible from both.
        /// </summary>
        public Dictionary<string, CustomMineralProperty> CustomProperties => this.ReferenceMineralEntry.CustomProperties;

        public MineralDatabaseVariation(MineralVariationId id, string description, MineralDatabaseEntry referenceMineralEntry)
        {
            this.Id = id;
            this.Description = description;
            this.ReferenceMineralEntry = referenceMineralEntry;
        }

        public override string ToString()
        {
            return $"MineralVariation:{this.Id.AsReadableString()} - {this.Description}";
        }
    }
}
