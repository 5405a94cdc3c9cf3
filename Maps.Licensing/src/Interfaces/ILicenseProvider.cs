/*
 * Declares what a license provider reports (registration, validity, internal, trial and expiry
 * state, licensed options, project creation, a description) and the Validate, Invalidate and
 * StartTrialLicense actions it performs.
 */
using System;
using System.Collections.Generic;

namespace Maps.Licensing.Interfaces
{
    /// <summary>
    /// Generic interface for checking software license 
    /// </summary>
    public interface ILicenseProvider
    {
        bool IsRegistered { get; }
        bool IsValid { get; }
        bool IsInternal { get; }
        string NotValidErrorMessage { get; }
        bool IsTrialLicense { get; }
        bool IsExpired { get; }
        DateTime ExpiryDate { get; }
        IEnumerable<ILicenseOption> GetLicensedOptions();
        bool CanCreateProjects { get; }
        string LicenseInfoDescription { get; }

        void Validate();

        void Invalidate();

        /// <summary>
        /// Starts the trial license.
        /// </summary>
        void StartTrialLicense();

        /// <summary>
        /// A property here, while ILicenseService declares CanStartTrialLicense as a method.
        /// </summary>
        bool CanStartTrialLicense { get;}
    }
}
