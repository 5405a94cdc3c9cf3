/*
 * Gives BioQuantum camera detectors a common base on top of CameraDetectorBase, typed to the IOM
 * BioQuantum detector, BioQuantum acquisition parameters and a Gatan direct detection context.
 * Capabilities are protected virtual or abstract members; several default to throwing
 * NotSupportedException, and explicit IFractionating, ICounting and IBioQuantumCameraDetector
 * members forward to them. Parameter revision turns the acquisition parameters into a camera
 * acquisition mode and builds a Gatan context from it and CameraType. It then sets the revisor's
 * storage root and passes the parameters and context to the revisor. Contexts and tasks are
 * created by the IOM detector with CameraType.
 */
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Omp.Interface.Interface;
using Rendario.Applications.Common.Types;
using Rendario.Imaging;
using System.Collections.Generic;
using Core.Shared.Utilities.Extensions;
using Core.Shared.Utilities.Interfaces;
using Core.Shared.Utilities.Interfaces.Dispose;
using Core.Shared.Utilities.Interfaces.Dispatcher;
using TemApp.OneOmp.Extensions;
using TemApp.OneOmp.Generic.Gatan;
using TemApp.OneOmp.IOM4;
using TemApp.OneOmp.Interfaces;
using TemApp.OneOmp.Interfaces.CameraCapabilities;

namespace TemApp.OneOmp.Base
{
    public abstract class BioQuantumCameraDetectorBase : CameraDetectorBase<IIomBioQuantumCameraDetector, IBioQuantumAcqParams, IGatanDirectDetectionCameraContext>, IBioQuantumCameraDetector
    {
        #region Protected Properties

        /// <summary>
        /// The RIPL instance comes from CacheProperty, given a factory that creates a new RIPL.
        /// </summary>
        protected Rendario.Imaging.RIPL RIPL => CacheProperty(() => new Rendario.Imaging.RIPL());
        protected BioQuantumCameraDetectorType BioQuantumCameraDetectorType { get; }
        protected IPlatformAccess PlatformAccess { get; }
        protected IBioQuantumRevisor<IGatanDirectDetectionCameraContext> Revisor { get; }

        /// <summary>
        /// Context and task creation use CameraType, not the stored field, so a derived override
        /// changes which camera type the IOM detector is given.
        /// </summary>
        protected virtual BioQuantumCameraDetectorType CameraType => BioQuantumCameraDetectorType;

        //The following properties should be overridden by derived classes whenever IBioQuantumCameraDetector.SupportsVaridistantFractionation is true

        protected virtual bool SupportsEquidistantFractionation => true;
        protected virtual bool SupportsVaridistantFractionation => false;
        protected virtual bool SupportsEerFractionation { get; } = false;
        protected abstract bool IsLinearModeSupported { get; }
        /// <summary>
        /// These defaults throw NotSupportedException, and the explicit members below forward to
        /// them, so a caller gets the exception unless a derived class overrides the member.
        /// </summary>
        protected virtual int MaximumNumberOfDoseFractions => throw new System.NotSupportedException();
        protected virtual double FrameTime => throw new System.NotSupportedException();
        protected virtual int MultiplierForAlignedFractions => 1;
        protected virtual string IntermediateImagesStorageLocation
        {
            get => throw new System.NotSupportedException();
            set => throw new System.NotSupportedException();
        }
        protected virtual double DoseRateMeterCoefficient => throw new System.NotSupportedException();
        protected abstract bool NeedsCountsToElectronsCalibration { get; }
        protected abstract bool SupportsTiffLzwFileFormat { get; }
        /// <summary>
        /// These defaults read from the IOM detector and the instrument's OMP configuration.
        /// </summary>
        protected virtual IEnumerable<int> SupportedSuperResolutionFactors => IomCameraDetector.SupportedSuperResolutionFactors;
        protected virtual IEnumerable<ImageFileFormat> SupportedFileFormats => IomCameraDetector.SupportedFileFormats;
        protected virtual string RootStoragePath => Instrument.OmpConfiguration.BioQuantumCameraDetectorRootStoragePath;
        protected virtual string FileNamePrefixForPreviewAcquisitions => Constants.FileNamePrefixForPreviewAcquisitions;

        #endregion

        #region Constructor

        protected BioQuantumCameraDetectorBase(IDisposeStack disposeStack, IPlatformAccess platformAccess, IInstrument instrument, IIomBioQuantumCameraDetector iomCameraDetector, BioQuantumCameraDetectorType bioQuantumCameraDetectorType)
        : base(disposeStack, instrument, iomCameraDetector)
        {
            // PlatformAccess must be assigned before the revisor is built, because the revisor
            // takes PlatformAccess.ConfigHelper.
            BioQuantumCameraDetectorType = bioQuantumCameraDetectorType.ThrowWhenUnknownOrOutOfRange(nameof(bioQuantumCameraDetectorType));
            PlatformAccess = platformAccess.ThrowWhenNull(nameof(platformAccess));
            Revisor = new BioQuantumRevisor(PlatformAccess.ConfigHelper);
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Default parameters are built from both the IOM detector and this detector.
        /// </summary>
        protected override ICameraAcqParams GetDefaultAcqParams() => new BioQuantumAcqParams(IomCameraDetector, this);

        protected override void ReviseParameters(IBioQuantumAcqParams acqParameters)
        {
            COMUtils.Try(() =>
            {
                // Both using blocks dispose the acquisition mode and the context once revision
                // finishes, even if the revisor throws.
                using (var capAcquisitionMode = CreateCameraAcquisitionMode(acqParameters.GetCapAcquisitionMode()))
                using (var context = IomCameraDetector.CreateGatanDirectDetectionCameraContext(capAcquisitionMode.Object, CameraType))
                {
                    // The storage root is reassigned on every revision, so the revisor always uses
                    // the current value of the virtual RootStoragePath.
                    Revisor.RootStoragePath = RootStoragePath;
                    Revisor.ReviseParameters(acqParameters, context.Object);
                }
            }, typeof(CameraDetectorException), e => "Error while revising parameters.");
        }

        protected override IDisposable<ICameraContext> CreateCameraContext(ICapCameraAcquisitionMode cameraAcquisitionMode) => IomCameraDetector.CreateGatanDirectDetectionCameraContext(cameraAcquisitionMode, CameraType);

        /// <summary>
        /// The acquisition parameters are not used here; the context is built the same way as in
        /// CreateCameraContext.
        /// </summary>
        protected override IDisposable<IGatanDirectDetectionCameraContext> PrepareCameraContext(ICapCameraAcquisitionMode cameraAcquisitionMode, IBioQuantumAcqParams acqParams) => IomCameraDetector.CreateGatanDirectDetectionCameraContext(cameraAcquisitionMode, CameraType);

        protected override IDisposable<ICameraTask> CreateCameraTask(ICapCameraAcquisitionMode cameraAcquisitionMode) => IomCameraDetector.CreateGatanDirectDetectionCameraTask(cameraAcquisitionMode, CameraType);

        /// <summary>
        /// Returns true only when the parameters are IFractionatingParams and their
        /// FractionationType is IEquidistantFractionation with more than zero fractions. For
        /// example, 0 fractions or any other fractionation type yields null or false, and the
        /// comparison with true gives false.
        /// </summary>
        protected virtual bool IsFractionatingEnabled(ICameraAcqParams acqParams) => COMUtils.As<IFractionatingParams>(acqParams)?.Let(fractiParams => COMUtils.As<IEquidistantFractionation>(((IFractionatingParams)acqParams).FractionationType)?.Let(eqFracti => (eqFracti.NumberOfFractions > 0))) == true;

        /// <summary>
        /// Null parameters count as not a preview, while parameters without
        /// FractionStorageParameters count as a preview. Otherwise the file name prefix is
        /// compared, ignoring case, with FileNamePrefixForPreviewAcquisitions, so a prefix that
        /// differs only in case still counts as a preview.
        /// </summary>
        protected virtual bool IsPreviewAcquisition(IBioQuantumAcqParams acqParams)
        {
            if (acqParams == null)
                return false;
            if (acqParams.FractionStorageParameters == null)
                return true;
            return acqParams.FractionStorageParameters.FileNamePrefix.CompareIgnoreCase(FileNamePrefixForPreviewAcquisitions);
        }

        protected abstract RawImageResult GetAcquisitionResult();

        protected virtual void SaveIntermediateImagesDefinition(ISubFrameParams subframeParams) => throw new System.NotSupportedException();

        /// <summary>
        /// The tuple pairs the verification result with the varidistant fractionation; the explicit
        /// IFractionating member unpacks it into an out parameter.
        /// </summary>
        protected virtual (SetupVerResult Result, IVaridistantFractionation FractionationType) VerifyFractions(ICameraAcqParams acqParams) => throw new System.NotSupportedException();

        #endregion

        #region Public Properties

        bool IFractionating.SupportsEquidistantFractionation => SupportsEquidistantFractionation;
        bool IFractionating.SupportsVaridistantFractionation => SupportsVaridistantFractionation;
        bool IFractionating.SupportsEerFractionation => SupportsEerFractionation;
        int IFractionating.MaximumNumberOfDoseFractions => MaximumNumberOfDoseFractions;
        double IFractionating.FrameTime => FrameTime;
        int IFractionating.MultiplierForAlignedFractions => MultiplierForAlignedFractions;
        bool ICounting.IsLinearModeSupported => IsLinearModeSupported;
        double ICounting.DoseRateMeterCoefficient => DoseRateMeterCoefficient;
        IEnumerable<int> IBioQuantumCameraDetector.SupportedSuperResolutionFactors => SupportedSuperResolutionFactors;
        IEnumerable<ImageFileFormat> IBioQuantumCameraDetector.SupportedFileFormats => SupportedFileFormats;
        string IBioQuantumCameraDetector.RootStoragePath => RootStoragePath;
        /// <summary>
        /// Both get and set forward to the virtual property, so by default reading or writing the
        /// value throws NotSupportedException.
        /// </summary>
        string IFractionating.IntermediateImagesStorageLocation { get => IntermediateImagesStorageLocation; set => IntermediateImagesStorageLocation = value; }
        RawImageResult IBioQuantumCameraDetector.GetAcquisitionResult() => GetAcquisitionResult();
        void IFractionating.SaveIntermediateImagesDefinition(ISubFrameParams subframeParams) => SaveIntermediateImagesDefinition(subframeParams);
        string IBioQuantumCameraDetector.FileNamePrefixForPreviewAcquisitions => FileNamePrefixForPreviewAcquisitions;
        BioQuantumCameraDetectorType IBioQuantumCameraDetector.CameraType => CameraType;
        bool IBioQuantumCameraDetector.NeedsCountsToElectronsCalibration => NeedsCountsToElectronsCalibration;
        bool IBioQuantumCameraDetector.SupportsTiffLzwFileFormat => SupportsTiffLzwFileFormat;
        #endregion

        #region Public Methods

        SetupVerResult IFractionating.VerifyFractions(ICameraAcqParams acqParams, out IVaridistantFractionation varidistantFractionation)
        {
            (var result, varidistantFractionation) = VerifyFractions(acqParams);
            return result;
        }

        #endregion
    }
}
