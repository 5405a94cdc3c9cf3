using System;
using System.Collections.Generic;
using Maps.Licensing.Providers;

namespace Maps.Licensing.Interfaces
{
    /// <summary>
    /// Wrapper class around the license provider that is used by LA.
    /// It maps all LA specific LicenseOptions to the ILicenseOption abstraction;
    /// </summary>
    public interface ILicenseService
    {
        /// <summary>
        /// Registered, valid, trial and expired are reported separately, so a registered license
        /// may still be invalid or expired.
        /// </summary>
        bool IsRegistered { get; }
        bool IsValid { get; }
        string NotValidErrorMessage { get; }
        bool IsTrialLicense { get; }
        bool IsInternalLicenseAvailable { get; }
        bool IsExpired { get; }
        bool IsInternal { get; }
        DateTime ExpiryDate { get; }
        string LicenseInfoDescription { get; }

        void StartTrialLicense();

        bool CanStartTrialLicense();

        IReadOnlyList<ILicenseOption> GetLicenseOptions();

        /// <summary>
        /// Looks up a single option by enum name. The enum values are separate from the dongle bit
        /// flags in BProtectedOptions.
        /// </summary>
        ILicenseOption GetLicense(LicenseOptionName option);
        bool CanCreateProjects { get;}
    }
}
