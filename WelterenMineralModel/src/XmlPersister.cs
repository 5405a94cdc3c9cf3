using System;
using System.IO;
using System.Xml.Serialization;

using Rendario.Applications.WelterenMineral.Utils;

namespace WelterenMineralModel
{
    /// <summary>
    /// Persists one T per user in a single cache.xml, so every T shares the same file and a save of
    /// one type overwrites another.
    /// </summary>
    public class XmlPersister<T> where T: new()
    {
        /// <summary>
        /// Unused here; cross-process exclusion comes from SingleGlobalInstance keyed on the file
        /// path.
        /// </summary>
        private static readonly object fileLock = new object();
        private const string fileName = "cache.xml";
        private readonly string filepath;

        public XmlPersister()
        {
            filepath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Example Instruments");
            filepath = Path.Combine(filepath, "Welteren Mineral Analyser");
            filepath = Path.Combine(filepath, fileName);
        }

        /// <summary>
        /// Load Data, ensure data is loaded in invariant culture to protect against language writing system issues that could confuse parsing.
        /// </summary>
        /// <returns></returns>
        public T Load()
        {
            T elements;
            if (File.Exists(filepath))
            {
                try
                {
                    // Waits up to the 250 given to SingleGlobalInstance for exclusive access; on
                    // timeout the defaults are returned.
                    using (var inter = new SingleGlobalInstance(filepath, 250))
                    {
                        try
                        {
                            using (CultureBlock.UseInvariantCulture())
                            {
                                using (var fs = new FileStream(filepath, FileMode.Open, FileAccess.Read))
                                {
                                    using (var reader = new StreamReader(fs))
                                    {
                                        var serializer = new XmlSerializer(typeof(T));
                                        // XmlSerializer wraps malformed XML in
                                        // InvalidOperationException, which the catch below turns
                                        // into defaults.
                                        elements = (T)serializer.Deserialize(reader);
                                    }
                                }
                            }
                        }
                        catch (IOException)
                        {
                            elements = new T();
                        }
                        catch (InvalidOperationException)
                        {
                            // if the config file is bad.. then just forget it..
                            elements = new T();
                        }
                    }
                }
                catch (TimeoutException)
                {
                    //For some reason the SingleGlobalInstance check doesn't work. Just skip loading. 
                    elements = new T();
                }
            }
            else
            {
                elements = new T();
            }

            // Never null: every failure path yields a fresh new T().
            return elements;
        }

        /// <summary>
        /// Save Data, ensure data is saved in the invariant culture so that it can be parsed correctly in the future...
        /// </summary>
        /// <param name="elements"></param>
        public void Save(T elements)
        {
            // CreateDirectory also creates missing parent folders.
            if (!Directory.Exists(Path.GetDirectoryName(filepath)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(filepath));
            }
            try
            {
                using (var inter = new SingleGlobalInstance(filepath, 250))
                {
                    using (CultureBlock.UseInvariantCulture())
                    {
                        // FileMode.Create truncates first, so a failure during Serialize can leave
                        // a partial file that the next Load treats as bad and discards.
                        using (var fs = new FileStream(filepath, FileMode.Create))
                        {
                            using (var writer = new StreamWriter(fs))
                            {
                                var serializer = new XmlSerializer(typeof(T));
                                serializer.Serialize(writer, elements);
                            }
                        }
                    }
                }
            }
            catch (TimeoutException)
            {
                //For some reason the SingleGlobalInstance check doesn't work. Just skip saving. 
            }

        }
    }
}
