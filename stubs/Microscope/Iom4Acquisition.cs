// Stands in for the microscope server's camera-capabilities interop (Iom4AcquisitionRCW): acquisition modes built by
// an acquisition factory, with facets for camera parameters, exposure settings, parameter validation, electron
// counting, dose fractionation, recording, preview, output and control. The simulated Ceta-F offers them
// (CameraCapabilities.cs); the application's configuration switches the capabilities path on. The interfaces a mode,
// exposure setting or fraction type is asked for by carry their interface ids, as the interop's do.
using System;
using System.Collections;
using System.Collections.Generic;
using Rendario.Common.gen;

namespace Iom4AcquisitionRCW
{
    public enum AcquisitionState { eIdle, eAcquiring, eAborting }
    public enum JobState { JobStateIdle, JobStateRunning, JobStateCompleted, JobStateCanceled, JobStateError }
    public enum OutputFileFormat { eTiffUncompressed, eTiffLzw, eTiffEer, eMrcUncompressed, eMrcPacked, eDm4 }
    public enum FixedReadoutArea { eFullSensor, eQuarterSensor, eEighthSensor, eUserDefined }
    public enum ImageCorrectionMode { eNoCorrection, eDarkImageSubtraction, eFlatFieldCorrection }

    public interface IAcquisitionFactory
    {
        IDictionary<Guid, bool> SupportsAcquisitionMode { get; }
        object CreateAcquisitionMode(ref Guid interfaceId);
    }

    [System.Runtime.InteropServices.Guid("AD043673-B72F-59BC-A222-8ADCB94D5A12")]
    public interface ISingleAcquisition { }

    public interface IJobProgress
    {
        JobState State { get; }
        string[] OutputFiles { get; }
        long TotalBytesToTransfer { get; }
        long TotalBytesTransferred { get; }
    }

    public interface IAcquisitionControlTracker
    {
        void WaitForCompleted();
    }

    public interface IAcquisitionControl
    {
        AcquisitionState State { get; }
        object Start();
        void Stop();
        void Abort();
    }

    public interface IAcquisitionOutput
    {
        object Output { get; }
    }

    public interface ICameraParameters
    {
        int CorrectionMode { get; set; }
        Size2DInt PixelBinning { get; set; }
        int ReadoutArea { get; set; }
        IList<Size2DInt> SupportedPixelBinningValues { get; }
        bool get_SupportsCorrectionMode(int correctionMode);
        bool get_SupportsFixedReadoutArea(int readoutArea);
    }

    public interface IParameterValidation
    {
        bool Revise();
    }

    public interface IExposureSettings
    {
        IDictionary<Guid, bool> SupportsExposureSetting { get; }
        object CreateExposureSettings(Guid interfaceId);
    }

    [System.Runtime.InteropServices.Guid("363F633D-1A47-56D4-87C3-3F95847936EB")]
    public interface IExposureSettingsTimeBased
    {
        double ExposureTime { get; set; }
        object EstimatedFrameTime { get; }
        RangeFloat SupportedExposureTimeRange { get; }
    }

    public interface IElectronCounting
    {
        bool ElectronCounting { get; set; }
        RangeFloat OptimalConversionRange { get; }
    }

    public interface IDoseFractionation
    {
        bool get_SupportsFractionType(ref Guid interfaceId);
        object CreateFractionType(Guid interfaceId);
    }

    public interface IDoseFractionTypeLimits
    {
        int MaximumNumberOfFractions { get; }
        int FractionIncrementSize { get; }
        int NumberOfFrames { get; }
    }

    [System.Runtime.InteropServices.Guid("46C42CCC-C418-556B-8F18-21CF0BD1D67E")]
    public interface IEquidistantFractions
    {
        int NumberOfFractions { get; set; }
    }

    [System.Runtime.InteropServices.Guid("F2262C5D-EDFE-5484-8BF1-F3F7A6C87FF1")]
    public interface IAllFramesAsFractions { }

    public interface IDoseFractionRecordingFormat
    {
        int FileFormat { get; set; }
        IDictionary<int, bool> SupportsFileFormat { get; }
        bool SaveCorrectedImages { get; set; }
        bool SaveReferenceImages { get; set; }
        bool SupportSavingReferenceImages { get; }
        bool SupportsCorrectionChoice { get; }
    }

    [System.Runtime.InteropServices.Guid("7B8DCB9F-DED8-5272-A571-011095A7F846")]
    public interface IDoseFractionRecording
    {
        string FilenamePrefix { get; set; }
        string RelativePath { get; set; }
        bool SaveIntegratedImage { get; set; }
        bool SupportSavingIntegratedImage { get; }
    }

    [System.Runtime.InteropServices.Guid("6CBB6C61-52EA-5F2D-91AB-4BE003B4DE00")]
    public interface IDoseFractionPreviewSettings { }

    public interface IDoseFractionPreviewTracker
    {
        void WaitForPreview();
    }

    [System.Runtime.InteropServices.Guid("471A2EE8-6F6B-56A4-B709-FCEBDDF467C6")]
    public interface IDoseFractionPreview
    {
        object CreatePreviewSettings(Guid settingsInterfaceId);
        void ViewSingle(IDoseFractionPreviewSettings settings, int frameNr);
    }
}
