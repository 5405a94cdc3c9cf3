using System.IO;
using System.Reflection;

namespace Core.Shared.Utilities.Resources
{
    /// <summary>
    /// Reads embedded resources.
    /// </summary>
    public static class ResourceLoader
    {
        /// <summary>
        /// Returns the bytes of the resource "{resourceNamespace}.{name}" embedded in the assembly.
        /// </summary>
        /// <exception cref="FileNotFoundException">The assembly holds no such resource.</exception>
        public static byte[] Load(string name, Assembly assembly, string resourceNamespace)
        {
            var resourceName = resourceNamespace + "." + name;
            using (var stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    throw new FileNotFoundException($"Resource {resourceName} not found in {assembly.GetName().Name}.", resourceName);
                }

                using (var memoryStream = new MemoryStream())
                {
                    stream.CopyTo(memoryStream);
                    return memoryStream.ToArray();
                }
            }
        }
    }
}
