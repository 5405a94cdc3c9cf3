/*
 * Names texture layers and their folders, with equality by Name alone, ordinal and case-sensitive.
 * Any two instances with the same name therefore compare equal through Equals, == and hashing.
 * Four layers are predefined as static fields, and GetOrCreate builds further ones by name.
 */
using System.Collections;
using System.Collections.Generic;

namespace Rendario.Applications.WelterenMineral.BasicTypes
{
    public class TextureLayer
    {
        public static string FolderPrefix = @"Texture ";

        public static TextureLayer Density = new TextureLayer("Density");
        public static TextureLayer Bse = new TextureLayer("BSE");
        public static TextureLayer CountRate = new TextureLayer("CountRate");
        public static TextureLayer SpectralMatch = new TextureLayer("SpectralMatch");

        public string Name { get; private set; }
        /// <summary>
        /// Bse, for example, gives the folder "Texture BSE".
        /// </summary>
        public string FolderName => $"{FolderPrefix}{Name}";

        /// <summary>
        /// Both lists return a new array on each access holding the same three layers; Density is
        /// in neither.
        /// </summary>
        public static IEnumerable<TextureLayer> RequiredLayers => new[] { Bse, CountRate, SpectralMatch };
        public static IEnumerable<TextureLayer> NonMineralLayers => new[] { Bse, CountRate, SpectralMatch };

        private TextureLayer(string name)
        {
            Name = name;
        }

        public override bool Equals(object obj)
        {
            if (obj is TextureLayer textureLayerObj && !ReferenceEquals(textureLayerObj, null))
                return Equals(textureLayerObj);
            return false;
        }

        protected bool Equals(TextureLayer other)
        {
            return string.Equals(Name, other.Name);
        }

        public override int GetHashCode()
        {
            // A null Name, possible through GetOrCreate(null), hashes to 0.
            return Name?.GetHashCode() ?? 0;
        }

        public override string ToString()
        {
            return Name;
        }

        public static bool operator==(TextureLayer obj1, TextureLayer obj2)
        {
            if (ReferenceEquals(obj1, obj2))
            {
                return true;
            }

            // If one is null, but not both, return false.
            if (((object)obj1 == null) || ((object)obj2 == null))
            {
                return false;
            }

            // Return true if the fields match:
            return obj1.Equals(obj2);
        }

        public static bool operator!=(TextureLayer obj1, TextureLayer obj2)
        {
            return !(obj1 == obj2);
        }

        /// <summary>
        /// Always allocates a new instance; because equality is by name, GetOrCreate("BSE") == Bse
        /// is still true.
        /// </summary>
        public static TextureLayer GetOrCreate(string name)
        {
            return new TextureLayer(name);
        }
    }
}
