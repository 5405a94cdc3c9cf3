/*
 * Holds the fixed values the OneOmp code shares: a log originator name, TEM server versions,
 * user-facing message strings, settling times, timeouts and polling intervals, configuration key
 * strings and numeric defaults for cameras, stage and loader. Each is a get-only static property
 * set once by its initializer, so no caller can change it at run time. In the code shown here,
 * LogOriginator names the loggers of both factories and TEM615 is the lowest server version
 * InstrumentFactory.IsSupported accepts; the other values are read elsewhere.
 */
using System;

namespace TemApp.OneOmp
{
    public static class Constants
    {
        /// <summary>
        /// Passed as the originator to each LogMessage the factories create, so their log lines
        /// share one source name.
        /// </summary>
        public static string LogOriginator { get; } = "OneOmp";

        /// <summary>
        /// Minimum server version for InstrumentFactory.IsSupported: a server reporting 6.14 fails
        /// the check, while 6.15 or any later version passes.
        /// </summary>
        public static Version TEM615 { get; } = new Version(6, 15);
        public static Version TEM71 { get; } = new Version(7, 1);
        public static Version TEM72 { get; } = new Version(7, 2);
        public static Version TEM73 { get; } = new Version(7, 3);
        public static Version TEM74 { get; } = new Version(7, 4);
        public static Version TEM75 { get; } = new Version(7, 5);
        public static Version TEM76 { get; } = new Version(7, 6);

        public static string NotSupportedByIOM { get; } = "Not supported by IOM.";

        public static string OnlySupportedByCapCameras { get; } = "Only supported by Cameras that support 'IOM Camera Capabilities'";

        public static string OneView { get; } = "OneView";

        public static string DetectorNameFalcon { get; } = "BM-Falcon";

        public static string CommercialNameFalcon4 { get; } = "Falcon 4";

        public static string FileNamePrefixForPreviewAcquisitions { get; } = "PreviewDoseFraction";

        public static double DefaultFastBeamBlankerUnBlankSettlingTimeInSeconds { get; } = 0.1;

        /// <summary>
        /// Twice the default settling time above (0.2 s against 0.1 s).
        /// </summary>
        public static double TalosBeamBlankerUnBlankSettlingTimeInSeconds { get; } = 0.2;

        public static string AlignmentsFileExtension { get; } = ".alg";

        public static double CameraLengthStabilizationTimeInSeconds { get; } = 5;

        public static double MagnificationFovFactor { get; } = 0.1;

        public static double EnergyFilterVoltageTolerance { get; } = 1e-9;

        public static double DefaultKeepAwayDistance { get; } = 20e-6;

        public static double DefaultStageFieldOfView { get; } = 0.002;

        /// <summary>
        /// The 500 ms timeout is five times the 100 ms interval that follows.
        /// </summary>
        public static TimeSpan StageReadyTimeout { get; } = TimeSpan.FromMilliseconds(500);

        public static TimeSpan StageReadyInterval { get; } = TimeSpan.FromMilliseconds(100);

        /// <summary>
        /// At a 100 ms interval, the 10 s timeout covers 100 intervals.
        /// </summary>
        public static TimeSpan ApertureMechanismPollingTimeout { get; } = TimeSpan.FromSeconds(10);

        public static TimeSpan ApertureMechanismPollingInterval { get; } = TimeSpan.FromMilliseconds(100);

        public static TimeSpan BufferCycleCheckInterval { get; } = TimeSpan.FromMilliseconds(500);

        public static int PiezoDirectionX { get; } = 1;

        public static int PiezoDirectionY { get; } = 1;

        public static int PiezoDirectionZ { get; } = 1;

        public static TimeSpan PiezoStageSettlingTime { get; } = TimeSpan.FromMilliseconds(100);

        public static int MaxSupportedScanResolution { get; } = 4196;

        public static double SpotDwellTime { get; } = 0.5;

        public static TimeSpan DewarTimeout { get; } = TimeSpan.FromMinutes(25);

        public static int MaxCartridgeIndex { get; } = 11;

        public static TimeSpan AutoLoaderInitializeTimeout { get; } = TimeSpan.FromSeconds(5);

        public static TimeSpan AutoLoaderLoadUnloadTimeout { get; } = TimeSpan.FromSeconds(1);

        public static TimeSpan AutoLoaderRetryInterval { get; } = TimeSpan.FromMilliseconds(200);

        public static TimeSpan TurboPumpRollOutDelay { get; } = TimeSpan.FromSeconds(30);

        public static TimeSpan ScreenPollingInterval { get; } = TimeSpan.FromMilliseconds(250);

        /// <summary>
        /// These key strings are matched as exact text, so renaming one stops any value stored
        /// under the old key from being found.
        /// </summary>
        public static string AppSettingsAfisEnabledConfigKey { get; } = "AfisEnabled";

        public static string AppSettingsKeepAwayDistanceConfigKey { get; } = "KeepAwayDistance";

        public static string ShowFlucamKey { get; } = "ShowFlucam";

        /// <summary>
        /// A 100 s timeout at a 200 ms interval allows 500 intervals.
        /// </summary>
        public static TimeSpan SaveAlignmentsToFileTimeout { get; } = TimeSpan.FromSeconds(100);

        public static TimeSpan SaveAlignmentsToFilePollInterval { get; } = TimeSpan.FromMilliseconds(200);

        /// <summary>
        /// A 20 minute timeout at a 20 s interval allows 60 intervals.
        /// </summary>
        public static TimeSpan VacuumOnTimeout { get; } = TimeSpan.FromMinutes(20);

        public static TimeSpan VacuumOnInterval { get; } = TimeSpan.FromSeconds(20);

        // This is a value defined in the FalconECMultiplierForDgf variable in FalconEC.py.
        public static int FalconECMultiplierForAlignedFractions { get; } = 6;

        // Default value = 1 (value defined in FalconEC.py - falconECOptimalECDoseRate). Value is in e/ulp/s.
        public static double FalconECOptimalECDoseRate { get; } = 1.0;

        // This is the coefficent used to convert the DoseRateMeter readings into e/ulp/s.
        // The value is based on the parameters Falcon team recommends to set.
        public static double Falcon3DoseRateMeterCoefficient { get; } = 1;

        // This is the coefficent used to convert the DoseRateMeter readings into e/ulp/s.
        // The value is based on the parameters Falcon team recommends to set.
        public static double Falcon4DoseRateMeterCoefficient { get; } = 10;


        /// <summary>
        /// A frame time of 0.025 s gives 40 frames per second.
        /// </summary>
        public static double DefaultFrameTimeK2 { get; } = 0.025;

        /// <summary>
        /// Written as a division so the rate stays visible: 1/75 ≈ 0.01333 s per frame, which is 75
        /// frames per second.
        /// </summary>
        public static double DefaultFrameTimeK3 { get; } = 1.0 / 75.0;

        public static string DefaultApertureName { get; } = "None";

        /// <summary>
        /// A 10 minute timeout at a 1 s interval allows 600 intervals.
        /// </summary>
        public static TimeSpan JobOffloadTimeout { get; } = TimeSpan.FromMinutes(10);

        public static TimeSpan JobOffloadPollInterval { get; } = TimeSpan.FromSeconds(1);




    }
}
