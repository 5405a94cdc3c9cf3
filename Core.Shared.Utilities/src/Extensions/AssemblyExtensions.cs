using System.Reflection;

namespace Core.Shared.Utilities.Extensions
{
    /// <summary>
    /// Provides extension methods for the <see cref="System.Reflection.Assembly" /> class.
    /// </summary>
    public static class AssemblyExtensions
    {
        /// <summary>
        /// Returns the string equivalent of the assembly version.
        /// </summary>
        /// <param name="assembly">The assembly.</param>
        /// <returns></returns>
        public static string ToVersionString(this Assembly assembly)
        {
            return assembly.GetName().Version.ToString();
        }
    }
}
