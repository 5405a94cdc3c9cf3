using System;

using Rendario.Applications.Common.Logging;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Licensing.TEM;

namespace TemApp.OneOmp.Misc
{
    /// <summary>
    /// Provides License support to TAO
    /// </summary>
    public sealed class License : IDongle
    {
        private static readonly LogMessage Log = new LogMessage(Constants.LogOriginator, typeof(License));

        /// <summary>
        /// Determines if Factory Dongle is Present
        /// </summary>
        /// <returns>Boolean to indicate if dongle is present.</returns>
        public bool IsFactoryDonglePresent()
        {
            // Factory presence is decided by the service mode feature licence.
            LicensedFeatureNet licensedFeature = new LicensedFeatureNet(Rendario.Licensing.TEM.FeatureListTEM.Feature_Applications_Service_mode);
            if (licensedFeature.LogIn())
            {
                bool success = licensedFeature.IsFeatureValid();
                // LogOut runs only after a successful LogIn; if IsFeatureValid throws, it is
                // skipped.
                licensedFeature.LogOut();
                return success;
            }

            Log.Developer2.Information($"Could not login to Dongle for Factory/Service check.");
            return false;
        }

        /// <summary>
        /// Determines if Service Dongle is Present
        /// </summary>
        /// <returns>Boolean to indicate if dongle is present.</returns>
        public bool IsServiceDonglePresent()
        {
            // Service and factory dongles share the same licence check, so both always give the
            // same answer.
            return this.IsFactoryDonglePresent() ;
        }
    }
}
