/*
 * Declares how the program sees the cameras of the IOM server. A base interface gives each
 * camera's identity, insertion and state, its supported modes and areas, and factory methods.
 * Interfaces derived from it add the contexts, tasks and ranges of particular camera kinds. Every
 * factory returns an IDisposable<T> wrapper, so the caller owns what it creates and releases it by
 * disposing the wrapper. State changes arrive through the separate Events object rather than
 * through events on the detector itself.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Core.Shared.Utilities.Interfaces;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Omp.Interface.Interface;
using Rendario.Applications.Common.Omp.Interface.Types;
using Rendario.Applications.Common.Types;
using TemApp.OneOmp.Interfaces.CameraCapabilities;

namespace TemApp.OneOmp.Interfaces
{
    /// <summary>
    /// The state changes an IOM camera reports.
    /// </summary>
    public interface IIomCameraDetectorEvents
    {
        /// <summary>
        /// Carries the new insertion state; subscribers reach this through
        /// IIomCameraDetector.Events rather than the detector, so they hold a reference to that
        /// events object.
        /// </summary>
        event Action<DetectorInsertionState> InsertionStateChanged;

        event Action<CameraState> StateChanged;
    }

    /// <summary>
    /// A camera of the IOM server, as the generic camera detectors use it.
    /// </summary>
    public interface IIomCameraDetector
    {
        Detector Id { get; }
        string Name { get; }
        string CommercialName { get; }
        CameraLocation Location { get; }
        DetectorInsertionState InsertionState { get; }
        double InsertionDelay { get; }
        CameraState State { get; }
        bool Insertable { get; }
        bool DoseSensitive { get; }
        IVector PixelSize { get; }
        CorrectionMode[] SupportedCorrectionModes { get; }
        CameraReadoutArea[] SupportedReadoutAreas { get; }
        BinningMode[] SupportedBinningModes { get; }
        Rectangle MaximumReadOutArea { get; }
        /// <summary>
        /// The only property in these interfaces with a setter; the modes it may take are listed
        /// separately in AvailableShutteringModes.
        /// </summary>
        ShutteringMode ShutteringMode { get; set; }
        ShutteringMode[] AvailableShutteringModes { get; }
        bool SupportsPreExposure { get; }
        CameraAcquisitionMode[] SupportedAcquisitionModes { get; }
        IEnumerable<ImageFileFormat> SupportedFileFormats { get; }
        IEnumerable<int> SupportedSuperResolutionFactors { get; }
        IIomCameraDetectorEvents Events { get; }

        void Enable();
        void Insert();
        void Retract();

        /// <summary>
        /// The ICapCameraAcquisitionMode this produces is the argument every other Create method
        /// takes, here and in the derived interfaces, so a caller creates it first and keeps its
        /// wrapper undisposed while it uses the others.
        /// </summary>
        IDisposable<ICapCameraAcquisitionMode> CreateCameraAcquisitionMode(CapAcquisitionMode acquisitionMode);
        IDisposable<ICameraContext> CreateCameraContext(ICapCameraAcquisitionMode acquisitionMode);
        IDisposable<ICameraTask> CreateCameraTask(ICapCameraAcquisitionMode acquisitionMode);
        IDisposable<ICameraExposureSettings> CreateCameraExposureSettings(ICapCameraAcquisitionMode acquisitionMode);
    }

    public interface IIomCetaCameraDetector : IIomCameraDetector
    {
        RangeData<int> SupportedNumberOfCombinedSubFramesRange { get; }

        IDisposable<ICetaCameraContext> CreateCetaCameraContext(ICapCameraAcquisitionMode acquisitionMode);
    }

    public interface IIomPreviewCameraDetector : IIomCameraDetector
    {
        int MaximumNumberOfDoseFractions { get; }

        IDisposable<ICameraAcquisitionAndPreviewTask> CreateAcquisitionAndPreviewTask(ICapCameraAcquisitionMode acquisitionMode);

        IDisposable<ICameraPreviewContext> CreatePreviewContext(ICapCameraAcquisitionMode acquisitionMode);
    }

    /// <summary>
    /// Inherits both the Ceta context factory and the preview factories, so one detector of this
    /// kind can be handed to code written for either interface.
    /// </summary>
    public interface IIomCetaFCameraDetector : IIomCetaCameraDetector, IIomPreviewCameraDetector
    {
        IDisposable<ICetaFCameraContext> CreateCetaFCameraContext(ICapCameraAcquisitionMode acquisitionMode);
    }

    public interface IIomFalconECCameraDetector : IIomPreviewCameraDetector
    {
        IDisposable<IFalconECContext> CreateFalconECContext(ICapCameraAcquisitionMode acquisitionMode);
    }

    public interface IIomBioQuantumCameraDetector : IIomCameraDetector
    {
        Core.Shared.Utilities.Interfaces.Result Supports<TIomInterface>() where TIomInterface : class;

        /// <summary>
        /// Unlike the base factories, this one and the task factory below also take the camera
        /// type, so one detector object serves more than one kind of camera.
        /// </summary>
        IDisposable<IGatanDirectDetectionCameraContext> CreateGatanDirectDetectionCameraContext(ICapCameraAcquisitionMode acquisitionMode, BioQuantumCameraDetectorType cameraType);

        IDisposable<ICameraTask> CreateGatanDirectDetectionCameraTask(ICapCameraAcquisitionMode acquisitionMode, BioQuantumCameraDetectorType cameraType);
    }

    public interface IIomFlucamCameraDetector : IIomCameraDetector
    {
        RangeData<double> GainRange { get; }

        IDisposable<IFlucamCameraContext> CreateFlucamCameraContext(ICapCameraAcquisitionMode acquisitionMode);
    }

    /// <summary>
    /// Tells which type of camera an IOM camera is.
    /// </summary>
    public interface ICameraTypeProvider<out T>
    {
        /// <summary>
        /// T is covariant (out), so a provider of a derived type can be assigned where a provider
        /// of its base type is expected.
        /// </summary>
        T Get<TIomCameraDetector>(TIomCameraDetector iomCameraDetector) where TIomCameraDetector : IIomCameraDetector;
    }

    /// <summary>
    /// Tells whether the camera service of the EF-Falcon is there; without it, the Ceta of that name is not used.
    /// </summary>
    public interface IEfFalconServiceAvailabilityProvider
    {
        bool IsAvailable { get; }

        string CameraName { get; }
    }
}
