/*
 * Resolves where a settings file lives from static properties that each closed generic type holds
 * separately; T serves only to separate that state. GetPath prefers RelativeFolder when it exists
 * relative to the current working directory. Otherwise it places the folder under the common
 * application data folder.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;

namespace Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase
{
    public abstract class GenericClassificationSettings<T>
    {
        public static string Filename { get; protected set; }

        protected static string RelativeFolder { get; set; }

        public static string GetPath()
        {
            // A null RelativeFolder makes this throw, so derived types must set it first.
            var potentialFolder = new DirectoryInfo(RelativeFolder);
            if (potentialFolder.Exists)
            {
                return potentialFolder.FullName;
            }

            const string dataFolder = @"Contoso Instruments\WelterenMineral";
            var relativeFolder = Path.Combine(dataFolder, RelativeFolder);
            // This fallback is returned without checking that it exists, and a rooted
            // RelativeFolder makes Path.Combine return it unchanged. Example: "Settings" missing
            // locally gives the common data folder, then the fixed data subfolder, then Settings.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), relativeFolder);
        }

        public static string DefaultFullFilename
        {
            // Filename must be set as well, since a null one makes Path.Combine throw.
            get { return Path.Combine(GetPath(), Filename); }
        }
    }    
}
