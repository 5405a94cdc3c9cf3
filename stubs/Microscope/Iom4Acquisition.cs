// Stands in for the microscope server's camera-capabilities interop (Iom4AcquisitionRCW): acquisition modes built by
// an acquisition factory, with facets for camera parameters, exposure settings, parameter validation, electron
// counting, dose fractionation, recording, preview, output and control. The simulated cameras offer none of these
// modes (the capabilities path is switched on by configuration only), so a factory reports no supported mode.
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

    public interface IEquidistantFractions
    {
        int NumberOfFractions { get; set; }
    }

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

    public interface IDoseFractionRecording
    {
        string FilenamePrefix { get; set; }
        string RelativePath { get; set; }
        bool SaveIntegratedImage { get; set; }
        bool SupportSavingIntegratedImage { get; }
    }

    public interface IDoseFractionPreviewSettings { }

    public interface IDoseFractionPreviewTracker
    {
        void WaitForPreview();
    }

    public interface IDoseFractionPreview
    {
        object CreatePreviewSettings(Guid settingsInterfaceId);
        void ViewSingle(IDoseFractionPreviewSettings settings, int frameNr);
    }
}
