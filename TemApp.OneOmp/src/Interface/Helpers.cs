// The OMP helper classes the platform access creates: application settings, registry and file system access.
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace Rendario.Applications.Common.Omp.Interface
{
    /// <summary>
    /// Implemented by ConfigHelper below. Each typed getter returns null when the key is absent or
    /// its text does not parse, so a caller must supply its own default.
    /// </summary>
    public interface IConfigHelper
    {
        bool? GetBoolFromAppSettings(string key);
        double? GetDoubleFromAppSettings(string key);
        string GetStringFromAppSettings(string key);
        bool? GetBoolFromConfig(string section, string key);
    }

    public interface IRegistryHelper
    {
        string GetStringValue(RegistryHive hive, RegistryView view, string keyPath, string valueName);
    }

    public interface IFileSystemProvider
    {
        bool FileExists(string path);
        void DeleteFileSafe(string path);
        string[] GetFilesFromDirectory(string path, string searchPattern);
    }

    public sealed class ConfigHelper : IConfigHelper
    {
        /// <summary>
        /// A missing key makes AppSettings return null, which bool.TryParse rejects, so the result
        /// is null. "True" and "false" parse in any letter case.
        /// </summary>
        public bool? GetBoolFromAppSettings(string key)
            => bool.TryParse(ConfigurationManager.AppSettings[key], out var value) ? value : (bool?)null;

        /// <summary>
        /// Invariant culture with NumberStyles.Float makes "0.5" and "1e-3" parse the same on every
        /// machine locale. "1,5" and "1,000" return null, because neither a comma decimal nor
        /// thousands separators are accepted.
        /// </summary>
        public double? GetDoubleFromAppSettings(string key)
            => double.TryParse(ConfigurationManager.AppSettings[key], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : (double?)null;

        public string GetStringFromAppSettings(string key) => ConfigurationManager.AppSettings[key];

        /// <summary>Reads a key of a NameValueSection in the configuration file.</summary>
        public bool? GetBoolFromConfig(string section, string key)
            => ConfigurationManager.GetSection(section) is System.Collections.Specialized.NameValueCollection values
               && bool.TryParse(values[key], out var value) ? value : (bool?)null;
    }

    public sealed class RegistryHelper : IRegistryHelper
    {
        public string GetStringValue(RegistryHive hive, RegistryView view, string keyPath, string valueName)
        {
            // Every exception, for example missing access rights, becomes null, which is the same
            // result as an absent key or value.
            try
            {
                // OpenSubKey gives null for a missing subkey, and the as-cast gives null for a
                // value that is not a string, such as a DWORD. Both keys are disposed on every
                // path.
                using (var baseKey = RegistryKey.OpenBaseKey(hive, view))
                using (var key = baseKey.OpenSubKey(keyPath))
                    return key?.GetValue(valueName) as string;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    public sealed class FileSystemProvider : IFileSystemProvider
    {
        public bool FileExists(string path) => File.Exists(path);

        public void DeleteFileSafe(string path)
        {
            // A failed delete is only written to the trace output. The caller gets no exception
            // and must call FileExists afterwards if it needs to know the outcome.
            try { File.Delete(path); } catch (Exception e) { Trace.WriteLine(e.Message); }
        }

        /// <summary>
        /// A missing directory gives an empty array instead of a DirectoryNotFoundException. Only
        /// the top directory is searched.
        /// </summary>
        public string[] GetFilesFromDirectory(string path, string searchPattern)
            => Directory.Exists(path) ? Directory.GetFiles(path, searchPattern) : new string[0];
    }
}

namespace TemApp.OneOmp.Interfaces
{
    using Core.Shared.Utilities.Interfaces.Dispatcher;
    using Rendario.Applications.Common.Omp.Interface;

    /// <summary>The shared worker threads and helpers every subsystem of the instrument uses.</summary>
    public interface IPlatformAccess : IDisposable
    {
        IDispatcher COMDispatcher { get; }
        IDispatcher EventDispatcher { get; }
        IFileSystemProvider FileSystemProvider { get; }
        IEnergyFilterSupportProvider EnergyFilterSupportProvider { get; }
        IConfigHelper ConfigHelper { get; }
        IRegistryHelper RegistryHelper { get; }
    }
}

namespace Rendario.Applications.Common.Omp.Interface
{
    /// <summary>Tells which energy filter properties the platform supports.</summary>
    public interface IEnergyFilterSupportProvider
    {
        /// <summary>
        /// Takes the filter as an argument, whereas IEnergyFilter.IsPropertySupported answers about
        /// the filter it is called on.
        /// </summary>
        bool IsPropertySupported(IEnergyFilter energyFilter, EnergyFilterProperty property);
    }
}
