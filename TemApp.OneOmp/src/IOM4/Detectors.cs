/*
 * Turns the detector lists of an IOM detectors object into this library's STEM, camera, EDX and
 * legacy FluCam detector types, and resolves a requested detector by name. Every list is an
 * iterator, so each enumeration queries IOMDetectors again and builds new wrappers through the
 * injected factories. Only detectors reporting IsAvailable are exposed. Item and the Find helpers
 * go through the same enumerators, so a lookup sees the current availability rather than a cached
 * list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Omp.Interface.Attributes;
using Rendario.Applications.Common.Omp.Interface.Interface;
using Rendario.Applications.Common.Types;
using TemApp.OneOmp.Base;
using TemApp.OneOmp.Interfaces;
using TemApp.OneOmp.IOM4.Flucam;

namespace TemApp.OneOmp.IOM4
{
    public class Detectors : DetectorsBase<IomCoreRCW.IDetectors4>
    {
        private ICameraDetectorFactory CameraDetectorFactory { get; }
        private IStemDetectorFactory StemDetectorFactory { get; }
        private IEdxDetectorFactory EdxDetectorFactory { get; }

        protected override IEnumerable<IFluCam> FluCams
        {
            // The NotSupportedException is raised on the first step of enumeration, not when the
            // property is read. The check itself enumerates Cameras, which runs the camera factory
            // for each available camera. Legacy cameras are matched on a lower-cased name, so
            // "FluCam" and "FLUCAM" both qualify.
            get { if (Cameras.FirstOrDefault(c => c is IFluCamDetector) != null) throw new NotSupportedException("Use Cameras property instead."); foreach (var cameraDetector in IOMDetectors.Cameras) { var detector = (IomLegacyRCW.ICameraDetector)cameraDetector; if (detector.Name.ToLower() == "flucam") yield return new LegacyFlucamDetector(detector, DisposeStack); } }
        }
        protected override IEnumerable<IStemDetector> StemDetectors => GetStemDetectors();
        protected override IEnumerable<ICameraDetector> Cameras => GetCameraDetectors();
        protected override IEnumerable<IEdxDetector> EdxDetectors => GetEdxDetectors();

        public Detectors(Core.Shared.Utilities.Interfaces.Dispose.IDisposeStack disposeStack, IPlatformAccess platformAccess, IInstrument instrument,
            IomCoreRCW.IDetectors4 iomDetectors, ICameraDetectorFactory cameraDetectorFactory, IStemDetectorFactory stemDetectorFactory, IEdxDetectorFactory edxDetectorFactory) : base(disposeStack, platformAccess, instrument, iomDetectors)
        {
            CameraDetectorFactory = cameraDetectorFactory;
            StemDetectorFactory = stemDetectorFactory;
            EdxDetectorFactory = edxDetectorFactory;
        }

        /// <summary>
        /// Only values carrying NameAttribute are handled. The scanning check comes first, so a
        /// value that also has CameraDetectorAttribute resolves as a STEM detector. Any other value
        /// ends in OmpException.
        /// </summary>
        protected override IDetector Item(Detector detector)
        {
            if (detector.HasAttribute<NameAttribute>())
            {
                if (detector.HasAttribute<ScanningDetectorAttribute>()) return FindScanningDetector(detector.ToName()); if (detector.HasAttribute<CameraDetectorAttribute>()) return FindCameraDetector(detector.ToName());
            }
            throw new OmpException($"Detector type {detector} not supported or not implemented.");
        }

        private IEnumerable<ICameraDetector> GetCameraDetectors()
        {
            // Unavailable cameras are skipped, and a null from the factory is dropped, so the
            // result may be shorter than Cameras2.
            foreach (IomAcquisitionCameraRCW.ICameraDetector2 iomDetector in IOMDetectors.Cameras2) { if (iomDetector.IsAvailable()) { var result = CameraDetectorFactory.CreateDetector(iomDetector); if (result != null) yield return result; } }
        }
        private IEnumerable<IStemDetector> GetStemDetectors()
        {
            // Entries that are not STEM detectors are silently skipped instead of failing.
            foreach (object iomDetector in IOMDetectors.Stem) { if (iomDetector is IomAcquisitionStemRCW.IStemDetector stemDetector && stemDetector.IsAvailable()) yield return StemDetectorFactory.CreateDetector(stemDetector); }
        }
        private IEnumerable<IEdxDetector> GetEdxDetectors()
        {
            // Case order decides which factory overload runs. An object matching the SuperX case
            // never reaches the IEdxDetector2 case. An unavailable entry matches neither case and
            // yields nothing.
            foreach (object iomDetector in IOMDetectors.Edx) { switch (iomDetector) { case IomAcquisitionEdxRCW.ISuperXDetector ssinDetector when ssinDetector.IsAvailable(): yield return EdxDetectorFactory.CreateDetector(ssinDetector); break; case IomAcquisitionEdxRCW.IEdxDetector2 edxDetector when edxDetector.IsAvailable(): yield return EdxDetectorFactory.CreateDetector(edxDetector); break; } }
        }
        private IDetector FindScanningDetector(string scanningDetectorName)
        {
            // Names are compared with a case-sensitive ==. If names repeat, the first match wins.
            // Wrappers are created only until that match is found.
            var scanningDetector = GetStemDetectors().FirstOrDefault(x => x.Name == scanningDetectorName);
            if (scanningDetector == null) throw new ScanningDetectorException($"{scanningDetectorName} not found.");
            return scanningDetector;
        }
        private IDetector FindCameraDetector(string cameraDetectorName)
        {
            // Same lookup as for scanning detectors, but over the camera list and throwing
            // CameraDetectorException.
            var cameraDetector = GetCameraDetectors().FirstOrDefault(x => x.Name == cameraDetectorName);
            if (cameraDetector == null) throw new CameraDetectorException($"{cameraDetectorName} not found.");
            return cameraDetector;
        }
    }
}
