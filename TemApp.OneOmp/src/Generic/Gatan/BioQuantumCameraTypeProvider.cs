/*
 * Decides whether the BioQuantum camera is a K2 or a K3. It reads the "Imaging Filter" string from
 * the 32-bit view of the LocalMachine registry hive and compares it with a fixed list of K3 filter
 * names. The detected type is kept in a property and returned on later calls. The explicit
 * interface method forwards to the virtual Get, so a subclass can replace the detection.
 */
using System.Collections.Generic;
using Rendario.Applications.Common.Logging;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Omp.Interface.HelperClasses;
using Microsoft.Win32;
using TemApp.OneOmp.Interfaces;

namespace TemApp.OneOmp.Generic.Gatan
{
    public class BioQuantumCameraTypeProvider : ICameraTypeProvider<BioQuantumCameraDetectorType>
    {
        private IRegistryHelper RegistryHelper { get; }
        protected LogMessage Log { get; }
        private BioQuantumCameraDetectorType BioQuantumCameraDetectorType { get; set; }
        /// <summary>
        /// Matched with List.Contains, which is exact and case-sensitive, so a value that differs
        /// only in case or spacing is treated as K2.
        /// </summary>
        private List<string> K3Filters { get; } = new List<string>
        {
            "Quantum 1967",
            "Quantum 1968",
            "BioContinuum K3 1067",
            "Continuum K3 1069",
            "Continuum K3 HR 1069HR",
            "Continuum K3 1069 dual camera"
        };

        public BioQuantumCameraTypeProvider(IRegistryHelper registryHelper)
        {
            Log = new LogMessage(Constants.LogOriginator, GetType());
            RegistryHelper = registryHelper;
        }

        protected virtual BioQuantumCameraDetectorType Get<TIomCameraDetector>(TIomCameraDetector iomCameraDetector)
            where TIomCameraDetector : IIomCameraDetector
        {
            // While the stored type is Unknown the registry is read. Detection returns only K2 or
            // K3, so once set, the stored value is returned without another registry read.
            if (BioQuantumCameraDetectorType != BioQuantumCameraDetectorType.Unknown)
                return BioQuantumCameraDetectorType;

            BioQuantumCameraDetectorType = GetBioQuantumCameraDetectorType();
            Log.Developer2.Information($"Detected {BioQuantumCameraDetectorType} with Name({iomCameraDetector.Name}) CommercialName({iomCameraDetector.CommercialName}).");
            return BioQuantumCameraDetectorType;
        }

        private BioQuantumCameraDetectorType GetBioQuantumCameraDetectorType()
        {
            var imagingFilter = RegistryHelper.GetStringValue(RegistryHive.LocalMachine, RegistryView.Registry32,
                @"SOFTWARE\RENDARIO\Configuration", "Imaging Filter");

            // A missing or empty value, or any name not in K3Filters, falls back to K2.
            if (string.IsNullOrEmpty(imagingFilter) || !K3Filters.Contains(imagingFilter))
                return BioQuantumCameraDetectorType.K2;

            return BioQuantumCameraDetectorType.K3;
        }

        /// <summary>
        /// Explicit interface implementation that forwards to the protected virtual Get, so
        /// interface callers also get any override.
        /// </summary>
        BioQuantumCameraDetectorType ICameraTypeProvider<BioQuantumCameraDetectorType>.Get<TIomCameraDetector>(TIomCameraDetector iomCameraDetector)
        {
            return Get(iomCameraDetector);
        }
    }
}
