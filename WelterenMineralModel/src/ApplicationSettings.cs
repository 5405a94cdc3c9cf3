using System;
using System.Globalization;
using System.IO;
using System.Reflection;

using Rendario.Applications.WelterenMineral.Utils;

using Microsoft.Win32;

namespace WelterenMineralModel
{
    /// <summary>
    ///   This class is used by the applications to determine all available application settings on this computer
    ///   It essentially opens the registry and then returns the appropriate settings
    ///   These settings are all interrogated in the initial startup initialisaton sequence when the application begins
    /// </summary>
    public class ApplicationSettings : WelterenRegistry
    {
        // ReSharper disable InconsistentNaming
        // prefix Registry means that we only need to look at the registry with highlighting to see instances of it.
        private const string RegistryPreviousMeasurement = "PreviousIdiscoverMeasurement";
        /// <summary>
        /// The warning date is kept as an invariant "yyyy-MM-dd" string, so only the day survives a
        /// round trip and the stored text does not depend on the user's culture.
        /// </summary>
        private const string PreviousLicenseWarningDateKey = "PreviousLicenseWarningDate";
        private const string DateTimeFormatString = "yyyy-MM-dd";

        private const string RegistryLicenseDebugFlags = "LicenseDebugFlags";
        private const string RegistryShowAdvancedControls = "ShowAdvancedControls";

        // ReSharper restore InconsistentNaming

        private static readonly IRegistry DefaultRegistry = new WindowsRegistry();

        /// <summary>
        ///   Initializes a new instance of the <see cref="ApplicationSettings" /> class.
        ///   Used by the application to create registry information
        /// </summary>
        public ApplicationSettings()
            : this(DefaultRegistry)
        {
        }

        /// <summary>
        ///   Used to create a registry for a test environment.
        /// </summary>
        /// <param name="registry"> </param>
        public ApplicationSettings(IRegistry registry)
            : base(registry)
        {
        }

        /// <summary>
        ///   Gets or sets the previous measurement. Empty if one has never been specified
        /// </summary>
        public string PreviousMeasurement
        {
            get
            {
                // A missing value comes back as the empty string default, and the null check also
                // covers a registry that returns null, so callers never see null.
                return (_registry.GetValue(user, RegistryPreviousMeasurement, string.Empty) ?? string.Empty).ToString();
            }
            set { _registry.SetValue(user, RegistryPreviousMeasurement, value, RegistryValueKind.String); }
        }

        /// <summary>
        /// Returns DateTime.MinValue when nothing is stored or the text doesn't parse, which reads
        /// as "never warned".
        /// </summary>
        public DateTime LastWarningDateForPendingLicenseExpiry
        {
            get
            {
                var s = (_registry.GetValue(user, PreviousLicenseWarningDateKey, string.Empty) ?? string.Empty).ToString();
                // Parsing must use the same format and invariant culture as the setter or every
                // stored date would fall back to MinValue.
                if (DateTime.TryParseExact(s, DateTimeFormatString,
                                           CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var r))
                {
                    return r;
                }

                return DateTime.MinValue;
            }
            set
            {
                // Any time of day is dropped here, for example 2.30pm on a day is stored as just
                // that day's date.
                _registry.SetValue(user, PreviousLicenseWarningDateKey, value.ToString(DateTimeFormatString, CultureInfo.InvariantCulture),
                                   RegistryValueKind.String);
            }
        }

        public bool ShowAdvancedControls
        {
            get
            {
                // True if either the all-users or the current-user key is set, so a machine-wide
                // setting can't be turned off per user; the setter goes through StoreBoolean.
                return GetBoolean(RegistryShowAdvancedControls, allUsers)
                       || GetBoolean(RegistryShowAdvancedControls, user);
            }
            set { StoreBoolean(RegistryShowAdvancedControls, value); }
        }

        public int LicensingDebugFlags
        {
            get
            {
                // The cast assumes the stored value is a DWORD; a value of another registry kind
                // would throw InvalidCastException here.
                var value = _registry.GetValue(user, RegistryLicenseDebugFlags, 0);
                return value != null ? (int)value : 0;
            }
        }

        /// <summary>
        /// Checks HKLM for an installer key named from this assembly's major and minor version, for
        /// example version 3.2 gives "Nanomin 3.2".
        /// </summary>
        public bool InstallerSubKeyExists
        {
            get
            {
                // Get Assembly version for Major and Minor
                // Brimerel Scientific\Installer\Nanomin 3.2 Service Pack 2 Special build
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                var directory = $"{version.Major}.{version.Minor}";
                var nanominInstallationRegistryPath = Path.Combine(@"SOFTWARE\Brimerel Scientific\Installer\", "Nanomin " + directory);
                // The opened key is not disposed here; only its presence is used.
                var installerKey = Registry.LocalMachine.OpenSubKey(nanominInstallationRegistryPath);
                return installerKey != null;
            }
        }
    }
}
