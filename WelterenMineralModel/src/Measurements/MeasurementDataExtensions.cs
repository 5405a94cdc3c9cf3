/*
 * Checks whether measurement data can be loaded: its files must exist and hold valid data, and it
 * must carry calibration and SEM configuration information. The checks run in that order, joined
 * by &&, so the first failure ends the chain and its message is the one errorMessage returns. On
 * success the last check leaves the message empty.
 */
using Rendario.Applications.WelterenMineral.ProcessingTypes;

namespace WelterenMineralModel.Measurements
{
    public static class MeasurementDataExtensions
    {
        public static bool MeasurementOkToLoad(this IMeasurementData measurementData, out string errorMessage)
        {
            // Example: valid files with no calibration give the calibration message, and the SEM
            // check does not run.
            return VerifyFilesExistAndHaveValidData(measurementData, out errorMessage)
                && VerifyMeasurementHasCalibrationInfo(measurementData, out errorMessage)
                && VerifyMeasurementHasSemConfigurationInfo(measurementData, out errorMessage);
        }

        private static bool VerifyFilesExistAndHaveValidData(IMeasurementData measurementData, out string specificErrorMessage)
        {
            // Passes on the message produced by the measurement data itself.
            if (!measurementData.VerifyFilesExistAndHaveValidData(out specificErrorMessage))
            {
                return false;
            }

            return true;
        }

        private static bool VerifyMeasurementHasCalibrationInfo(IMeasurementData measurementData, out string errorMessage)
        {
            if(measurementData.MeasurementCalibrationInfo != null)
            {
                // Set to empty on success so the out parameter is always assigned.
                errorMessage = "";
                return true;
            }
            else
            {
                errorMessage = "The measurement data does not contain the required calibration information.";
                return false;
            }
        }

        private static bool VerifyMeasurementHasSemConfigurationInfo(IMeasurementData measurementData, out string errorMessage)
        {
            if (measurementData.MeasurementSemConfiguration != null)
            {
                errorMessage = "";
                return true;
            }
            else
            {
                errorMessage = "The measurement data does not contain the required SEM configuration information.";
                return false;
            }
        }
    }
}
