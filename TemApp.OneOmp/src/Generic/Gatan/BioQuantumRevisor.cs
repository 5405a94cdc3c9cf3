/*
 * Maps BioQuantum acquisition parameters onto a direct-detection camera context and back, adding
 * electron counting, integrated-image alignment, storage root, fractionation and stored
 * super-resolution factor to the base mapping. When intermediate images are saved, the storage
 * root must first be set through the IBioQuantumRevisor interface, and the context gets an
 * equidistant fractionation with the requested number of fractions; otherwise it gets a single
 * fraction.
 */
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Omp.Interface.Interface;
using Rendario.Applications.Common.Types;
using System;
using System.ComponentModel.Composition;
using TemApp.OneOmp.Extensions;
using TemApp.OneOmp.Generic.Camera;

namespace TemApp.OneOmp.Generic.Gatan
{
    public sealed class BioQuantumRevisor : Revisor<IBioQuantumAcqParams, IGatanDirectDetectionCameraContext>, IBioQuantumRevisor<IGatanDirectDetectionCameraContext>
    {
        private IConfigHelper ConfigHelper { get; }
        private string RootStoragePath { get; set; }

        public BioQuantumRevisor(IConfigHelper configHelper)
        {
            ConfigHelper = configHelper;
        }

        protected override void SetParametersToContext(IBioQuantumAcqParams acqParams, IGatanDirectDetectionCameraContext context, bool continuousAcquisition)
        {
            base.SetParametersToContext(acqParams, context, continuousAcquisition);

            context.ElectronCounting = acqParams.ElectronCounting;
            // Always written as false, while GetParametersFromContext copies the context value
            // back into the parameters.
            context.AlignIntegratedImage = false;
            context.RootStoragePath = RootStoragePath;
            SetFractionationToContext(acqParams, context);
            context.StoredSuperResolutionFactor = acqParams.StoredSuperResolutionFactor;
        }

        protected override void GetParametersFromContext(IBioQuantumAcqParams acqParams, IGatanDirectDetectionCameraContext context)
        {
            base.GetParametersFromContext(acqParams, context);

            acqParams.ElectronCounting = context.ElectronCounting;
            acqParams.AlignIntegratedImage = context.AlignIntegratedImage;
            acqParams.FractionationType = context.Fractionation;
            acqParams.StoredSuperResolutionFactor = context.StoredSuperResolutionFactor;
        }

        private void SetFractionationToContext(IBioQuantumAcqParams acqParams, IFractionatingCameraContext context)
        {
            var ap = acqParams;
            var fractionation = new EquidistantFractionation();

            if (acqParams.Readout.IntermediateImages)
            {
                // Reached only when intermediate images are saved; a missing storage root throws
                // before the fractionation is set.
                if (RootStoragePath == null)
                {
                    throw new InvalidOperationException("RootStoragePath has not been set");
                }

                VerifyFractionationType(acqParams.BioQuantumCameraDetector, acqParams.FractionationType, acqParams.BioQuantumCameraDetector.CameraType.ToString());
                fractionation.SetNumberOfFractions(acqParams.FractionationType.NumberOfFractions);

                // Detectors without TIFF LZW support get TIFF, or the format the configuration
                // overrides it with.
                if (!acqParams.BioQuantumCameraDetector.SupportsTiffLzwFileFormat)
                {
                    ap.FractionStorageParameters.FileFormat = ConfigHelper.CheckOverrideFractionFileFormatFromConfig(ImageFileFormat.Tiff);
                }

                context.FractionStorageParameters = ap.FractionStorageParameters;
            }
            else
            {
                // Without intermediate images, the whole exposure is one fraction.
                fractionation.SetNumberOfFractions(1);
            }

            context.Fractionation = fractionation;
            // Storage parameters already on the context, whether from this call or an earlier one,
            // are replaced by the current ones, even when intermediate images are off.
            if (context.FractionStorageParameters != null)
            {
                context.FractionStorageParameters = ap.FractionStorageParameters;
            }
        }

        /// <summary>
        /// Explicit implementation: outside this class, the storage root can only be read or set
        /// through the IBioQuantumRevisor interface.
        /// </summary>
        string IBioQuantumRevisor<IGatanDirectDetectionCameraContext>.RootStoragePath
        {
            get { return RootStoragePath; }
            set { RootStoragePath = value; }
        }
    }
}
