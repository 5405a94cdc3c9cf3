using System;
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.Models.BseCalibration;

namespace Welteren.MathLib
{
    /// <summary>
    /// Acts as a factory for IBseCalibrationCurve, taking in certain input e.g. IEnumerable of IBseCalibrationEntry
    /// There are also various validation checks the user can apply
    /// </summary>
    public static class BseCalibrationCurveFactory
    {
        /// <summary>
        /// Validation results from ValidateIfUserDefinitelyMeasuredIncorrectStandard. Only Success
        /// means the entries passed every check.
        /// </summary>
        public enum BseCalibrationValidationChecks
        {
            Success,
            /// <summary>
            /// ie. the user has made a mistake by mislabelling the calibration standards
            /// </summary>
            MislabelledStandard,
            /// <summary>
            /// Means the user tried to calibrate a gray level scale that was at or below black
            /// If the gray scale is clamped at black, to a user, it would appear that all of the expected standard's actions are in 
            /// the correct order
            /// </summary>
            StandardClampedToBlack,
            /// <summary>
            /// Means the user tried to calibrate a gray level scale that was at or above white
            /// If the gray scale is clamped at white, to a user, it would appear that all of the expected standard's actions are in 
            /// the correct order
            /// </summary>
            StandardClampedToWhite,
        }

        /// <summary>
        /// Uses a caller-chosen polynomial order. PolynomialCurve rejects an order equal to or
        /// greater than the number of entries, so 3 entries allow an order of at most 2.
        /// </summary>
        public static IBseCalibrationCurve ComputeCalibrationCurve(IEnumerable<IBseCalibrationEntry> measuredValues, int polynomialOrder)
        {
            // Measured values are percentages, so anything outside 0 to 100 is rejected before a
            // curve is fitted.
            if (measuredValues.Any(n => n.MeasuredBsePercent < 0 || n.MeasuredBsePercent > 100)) 
                throw new ArgumentOutOfRangeException("measuredValues", "Some BSE data measured was out of range");
            // Empty or single-entry input is rejected here. A single point cannot define a curve
            // of any order.
            if (measuredValues.Count() <= 1) throw new ArgumentException("You must supply 2 or more measured values", "measuredValues");

            // You need to invert the X and Y as calibrating X is IS DEFINITELY VALUE, and Y IS VALUE WE HAVE MEASURED
            List<BseCalibrationMapping> bseCalibrationMappings = new List<BseCalibrationMapping>();

            foreach (var calibrationEntry in measuredValues)
            {
                bseCalibrationMappings.Add(new BseCalibrationMapping(calibrationEntry.MeasuredBsePercent, calibrationEntry.CalibratedBsePercent));
            }

            return CreateBseCalibrationCurve(bseCalibrationMappings, polynomialOrder);
        }

        /// <summary>
        /// It currently computes the curve by using the MeasuredValue and the CalibratedValue. But if the user mislabels a standard
        /// (ie. doesn't apply any linear adjustment to it). Then it would be possible that the output result did not look sane
        /// or behave linearly. 
        /// eg. if a user entered 
        /// out in as
        /// 0.5, x at 0.5, then the system would generate y = 0.5 for all input values (as it would be a horizontal line with 
        /// zero gradient). 
        ///
        /// On it's own, this is "correct", however, we know the input curve was mislabelled, as there is no way for mid-range gray scale
        /// to have such an effect. 
        ///
        /// Given this, we know it's external validation that is probably desired.
        /// </summary>
        /// <param name="bseCalibrationMappings"></param>
        /// <param name="polynomialOrder"></param>
        /// <returns></returns>
        private static IBseCalibrationCurve CreateBseCalibrationCurve(IEnumerable<BseCalibrationMapping> bseCalibrationMappings, int polynomialOrder)
        {
            // The fit uses the calibrated percent as X and the measured percent as Y. Evaluate
            // therefore takes a value on the calibrated axis.
            var listOfBseCalibrationCurveMappings = bseCalibrationMappings.Select(o => new
            {
                X = o.CalibratedBsePercent,
                Y = o.MeasuredBsePercent
            }).ToList();

           
            return new BseCalibrationCurve(listOfBseCalibrationCurveMappings
                                                .Select(o => o.X)
                                                .ToArray(),
                                           listOfBseCalibrationCurveMappings
                                                .Select(o => o.Y)
                                                .ToArray(),
                                            polynomialOrder);

        }

        /// <summary>
        /// The polynomial order is fixed to the number of input calibrations - 1
        /// Note that the bseCalibrationMappings must avoid fixing values such as 0 -> 0 or 100 -> 100, otherwise the calibration curve will appear to commplete fix black at black and 
        /// white at white. This is the epxected response of the Welteren Cal (there can be no mapping handled from 0 -> 0 or 100 -> 100 as the 
        /// gray level is clammed at 0 -> 1 or 254 -> 255).
        ///
        /// The problem with this, is that they need to mapp it like 1 -> something 254 -> something, in this instance the user
        /// would get black if they were to input 0, and they would get white if they were to input 255 (neither of which were
        /// our original mapping points)
        /// 
        /// </summary>
        /// <param name="bseCalibrationMappings"> </param>
        /// <returns></returns>
        public static IBseCalibrationCurve ComputeCalibrationCurveFromBseCalibrationMappings(IEnumerable<BseCalibrationMapping> bseCalibrationMappings)
        {
            if (bseCalibrationMappings.Any(n => n.MeasuredBsePercent < 0 || n.MeasuredBsePercent > 100))
                throw new ArgumentOutOfRangeException("bseCalibrationMappings", "Some BSE data measured was out of range");
            if (bseCalibrationMappings.Count() <= 1) throw new ArgumentException("You must supply 2 or more measured values", "bseCalibrationMappings");

            // With order = count - 1 the polynomial passes exactly through every mapping. For
            // example, 4 mappings give a cubic through all 4 points.
            int polynomialOrder = bseCalibrationMappings.Count()-1;

            return CreateBseCalibrationCurve(bseCalibrationMappings, polynomialOrder);
        }

        /// <summary>
        /// The polynomial order is fixed to the number of input calibrations - 1
        /// </summary>
        /// <param name="measuredValues"></param>
        /// <returns></returns>
        public static IBseCalibrationCurve ComputeCalibrationCurve(IEnumerable<IBseCalibrationEntry> measuredValues)
        {
            // There is no count check before the overload call, so an empty input produces order
            // -1. The overload it calls then throws because there are too few values.
            var polynomialOrder = measuredValues.Count() - 1;
            return ComputeCalibrationCurve(measuredValues, polynomialOrder);
        }

        /// <summary>
        /// Ensures the calibration standards are mapped into the correct ordering. If this is not the case, then the user mislabelled one
        /// of the standards, or they didn't apply a change on a standard
        /// Also ensure that it wasn't the case that the gray level scale was clamped at white or black. If it is, the software may have 
        /// tried to calibrate the curve against a level which was out of range for the normal gray level scale range of 1->254 (which is 
        /// what the Welteren Cal uses)
        /// </summary>
        /// <param name="entries"></param>
        /// <returns></returns>
        public static BseCalibrationValidationChecks ValidateIfUserDefinitelyMeasuredIncorrectStandard(IEnumerable<BseCalibrationEntry> entries)
        {
            // Black is checked before white, so an entry set that contains both a 0 and a 100
            // reports StandardClampedToBlack.
            if (entries.Any(e => e.MeasuredBsePercent == 0))
            {
                return BseCalibrationValidationChecks.StandardClampedToBlack;

            }

            if (entries.Any(e => e.MeasuredBsePercent == 100))
            {
                return BseCalibrationValidationChecks.StandardClampedToWhite;
            }


            // Sorting by the reference value means that correctly labelled standards must show
            // strictly rising measured values.
            var ordered = entries.OrderBy(e => e.Reference.CalibratedBsePercent).ToArray();

            // An empty or single-entry set has no pairs to compare and returns Success.
            for (int i = 0; i < ordered.Length - 1; i++)
            {
                // Equal measured values also fail. Two standards that read the same cannot be told
                // apart on the curve.
                if (ordered[i].MeasuredBsePercent >= ordered[i + 1].MeasuredBsePercent)
                {
                    return BseCalibrationValidationChecks.MislabelledStandard; 
                }
            }

            return BseCalibrationValidationChecks.Success;
        }
    }
}
