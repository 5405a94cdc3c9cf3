/*
 * Specializes the BioQuantum camera detector for the K2 type by fixing its capability flags and
 * sending image acquisition and result retrieval through a BioQuantumDynamicAcquisitionK2 helper.
 * The helper is created once in the constructor. It receives the detector's own preparation,
 * mode-creation, context-preparation, acquisition and async-decision methods as delegates, so it
 * drives those steps itself. Context preparation extends the base context by giving the Revisor
 * the current root storage path before the Revisor revises the context for a single acquisition.
 */
using System;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Omp.Interface.Interface;
using Core.Shared.Utilities.Interfaces;
using Core.Shared.Utilities.Interfaces.Dispose;
using Core.Shared.Utilities.Interfaces.Dispatcher;
using TemApp.OneOmp.Base;
using TemApp.OneOmp.Extensions;
using TemApp.OneOmp.Interfaces;
using TemApp.OneOmp.Interfaces.CameraCapabilities;

namespace TemApp.OneOmp.Generic.Gatan
{
    public class BioQuantumCameraDetectorK2 : BioQuantumCameraDetectorBase
    {
        protected override bool IsLinearModeSupported => true;
        protected override bool NeedsCountsToElectronsCalibration => true;
        protected override bool SupportsTiffLzwFileFormat => false;

        private BioQuantumDynamicAcquisitionK2 DynamicAcquisition { get; }

        public BioQuantumCameraDetectorK2(
            IDisposeStack disposeStack,
            IPlatformAccess platformAccess,
            IInstrument instrument,
            IIomBioQuantumCameraDetector iomCameraDetector) :
            base(disposeStack, platformAccess, instrument, iomCameraDetector, BioQuantumCameraDetectorType.K2)
        {
            // The constructor body runs after the base constructor, so the helper gets whatever
            // PlatformAccess and Revisor the base has set up.
            DynamicAcquisition = new BioQuantumDynamicAcquisitionK2(PlatformAccess, this, Revisor);
        }

        protected override IDisposable<IGatanDirectDetectionCameraContext> PrepareCameraContext(
            ICapCameraAcquisitionMode cameraAcquisitionMode,
            IBioQuantumAcqParams acqParams)
        {
            var sharedContext = base.PrepareCameraContext(cameraAcquisitionMode, acqParams);
            // The path is copied onto the Revisor on every call, before revising, so the revision
            // uses the root storage path current at this acquisition.
            Revisor.RootStoragePath = RootStoragePath;
            Revisor.SetParametersAndReviseContextForSingleAcquisition(acqParams, sharedContext.Object);
            return sharedContext;
        }

        protected override RawImageResult AcquireImage(IBioQuantumAcqParams acqParams)
        {
            return DynamicAcquisition.AcquireImage(
                acqParams,
                RootStoragePath,
                PrepareGenericAcquisitionSettings,
                CreateCameraAcquisitionMode,
                PrepareCameraContext,
                AcquireImage,
                CanDoAsync);
        }

        protected override RawImageResult GetAcquisitionResult()
        {
            return DynamicAcquisition.GetAcquisitionResult();
        }

        /// <summary>
        /// Asynchronous acquisitions are enabled in the configuration, fractionating is enabled and the acquisition is not a preview.
        /// </summary>
        private bool CanDoAsync(IBioQuantumCameraDetector cameraDetector, IBioQuantumAcqParams acqParams)
        {
            // All three conditions must hold. For example, a fractionated preview acquisition
            // stays synchronous even when the configuration enables async acquisitions.
            return PlatformAccess.ConfigHelper.DoAsyncAcquisitionsForBioQuantum() &&
                   IsFractionatingEnabled(acqParams) && !IsPreviewAcquisition(acqParams);
        }
    }
}
