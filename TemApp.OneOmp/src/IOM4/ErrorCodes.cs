/*
 * Holds HRESULT error codes (standard COM codes plus codes specific to this instrument interface)
 * with a readable description for each. GetDescription maps a code to its text and falls back to
 * the E_FAIL text for codes not in the table. The extension OverrideCOMMessage keeps a meaningful
 * exception message. When the message is empty or only the runtime's default COMException text, it
 * replaces it with "<caller> failed: <description>" built from the exception's HResult.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace TemApp.OneOmp.IOM4
{
	public static class ErrorCodes
	{
		/// <summary>
		/// HRESULT failure codes have the high bit set, so as a signed int they are negative.
		/// </summary>
		public const int E_ABORT = -2147467260;
		public const int E_ACCESSDENIED = -2147024891;  // 0x80070005 
		public const int E_FAIL = -2147467259;          // 0x80004005 
		public const int E_HANDLE = -2147024890;        // 0x80070006 
		public const int E_INVALIDARG = -2147024809;    // 0x80070057
		public const int E_NOINTERFACE = -2147467262;   // 0x80004002
		public const int E_NOTIMPL = -2147467263;
		public const int E_OUTOFMEMORY = -2147024882;	// 0x8007000E
		public const int E_POINTER = -2147467261;		// 0x80004003
		public const int E_UNEXPECTED = -2147418113;	// 0x8000FFFF

        /// <summary>
        /// These codes are used as dictionary keys in ErrorDescriptions, so a new constant must not
        /// reuse an existing value. A duplicate key would throw while the type initializes and make
        /// every member of the class unusable.
        /// </summary>
        public const int E_CALIBRATION_DATABASE_UNREADABLE = -2147155978;
        public const int E_ACQ_IN_PROGRESS = -2147155977;
        public const int E_DARK_MISSING = -2147155976;
        public const int E_GAIN_MISSING = -2147155975;
        public const int E_CONTINUOUS_ACQ_NOT_ALLOWED = -2147155974;
        public const int E_OUT_OF_RANGE = -2147155973;
        public const int E_NOT_SUPPORTED = -2147155972;
        public const int E_BUSY = -2147155970;
        public const int E_NOT_ALLOWED = -2147155969;
        public const int E_DETECTOR_POS_FACTOR_MISSING = -2147155968;
        public const int E_MAGNIFICATION_NOT_CALIBRATED = -2147155967;
        public const int E_PIXEL_SIZE_UNKNOWN = -2147155966;
        public const int E_NOT_PRESENT = -2147155965;
        public const int E_FLUSCREEN_CURRENT_NOT_CALIBRATED = -2147155964;
        public const int E_DOSE_RATE_UNAVAILABLE = -2147155963;
        public const int E_WAIT_TIMEOUT = -2147155962;
        public const int E_OPTICS_DEGRADED = -2147155961;

		/// <summary>
		/// Example: a code missing from the table, such as 0, returns "Unspecified failure".
		/// </summary>
		public static string GetDescription(int errorCode) => ErrorDescriptions.TryGetValue(errorCode, out string description) ? description : ErrorDescriptions[E_FAIL];
        /// <summary>
        /// Captured once during type initialization, so it matches the default text the running
        /// runtime and culture give an empty COMException. OverrideCOMMessage uses it to recognize
        /// a message that carries no real information.
        /// </summary>
        private static string DefaultCOMExceptionMessage { get; } = new System.Runtime.InteropServices.COMException().Message;
        private static string DefaultCOMExceptionMessageNull { get; } = new System.Runtime.InteropServices.COMException(null).Message;
        private static Dictionary<int, string> ErrorDescriptions { get; } = new Dictionary<int, string>
        {
            { E_ABORT, "Operation aborted" },
            { E_ACCESSDENIED, "General access denied error" },
            { E_FAIL, "Unspecified failure" },
            { E_HANDLE, "Handle is not valid" },
            { E_INVALIDARG, "One or more arguments are not valid" },
            { E_NOINTERFACE, "No such interface supported" },
            { E_NOTIMPL, "Not implemented" },
            { E_OUTOFMEMORY, "Failed to allocate necessary memory" },
            { E_POINTER, "Pointer that is not valid" },
            { E_UNEXPECTED, "Unexpected failure" },
            { E_CALIBRATION_DATABASE_UNREADABLE, "Calibration database can not be accessed" },
            { E_ACQ_IN_PROGRESS, "Acquisition already started" },
            { E_DARK_MISSING, "Dark reference is missing" },
            { E_GAIN_MISSING, "Gain reference is missing" },
            { E_CONTINUOUS_ACQ_NOT_ALLOWED, "Continuous acquisition not allowed" },
            { E_OUT_OF_RANGE, "(Passed) value is out of range" },
            { E_NOT_SUPPORTED, "Function is not supported" },
            { E_BUSY, "Server is busy" },
            { E_NOT_ALLOWED, "Operation is currently not allowed" },
            { E_DETECTOR_POS_FACTOR_MISSING, "Position factor is missing in the calibration database" },
            { E_MAGNIFICATION_NOT_CALIBRATED, "Given (or current) magnification is missing in the calibration database" },
            { E_PIXEL_SIZE_UNKNOWN, "Detector (camera) pixel size is unknown" },
            { E_NOT_PRESENT, "Requested object is not present in the current state" },
            { E_FLUSCREEN_CURRENT_NOT_CALIBRATED,"Fluscreen calibrations factor for given HT value is missing in the calibration database" },
            { E_DOSE_RATE_UNAVAILABLE, "Dose rate did not calculated because fluscreen was retracted" },
            { E_WAIT_TIMEOUT, "Waiting for asynchronous method timed-out" },
            { E_OPTICS_DEGRADED,"Optics is degraded" }
        };

        /// <summary>
        /// Example: a COMException with the default message and HResult E_BUSY, thrown inside a
        /// caller named Start, becomes "Start failed: Server is busy". A specific message such as
        /// "Stage not homed" is returned unchanged. Any exception type works. If an HResult is not
        /// in the table, the E_FAIL text is used. memberName is filled by the compiler unless
        /// passed explicitly.
        /// </summary>
        public static string OverrideCOMMessage(this Exception exception, [CallerMemberName] string memberName = null)
             => !string.IsNullOrEmpty(exception.Message) && exception.Message != DefaultCOMExceptionMessage && exception.Message != DefaultCOMExceptionMessageNull ? exception.Message : GetDescription(exception.HResult) is var description && !string.IsNullOrEmpty(description) ? $"{memberName} failed: {description}" : exception.Message;
	}
}
