/*
 * Holds a table from SEM type names to EDS detector angles and looks it up both ways. Forward
 * lookup goes from a SEM type to its angle and falls back to 35 for a null or unknown name.
 * Reverse lookup returns every SEM name whose angle matches the given one. The table's comparer
 * ignores case, so "quanta" and "QUANTA" resolve like "Quanta".
 */
using System.Collections.Generic;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Hardware
{
    using System;
    using System.Linq;

    public class EdsGeometry
    {
        /// <summary>
        /// Several names share an angle, so the reverse lookup can return more than one name.
        /// </summary>
        private static readonly Dictionary<string, double> EdsDetectorAngle = new Dictionary<string, double>(StringComparer.InvariantCultureIgnoreCase)
        {
                                                                                                                  { "Mobile", 38.0 },
                                                                                                                  { "Quanta FEG", 35.0 },
                                                                                                                  { "Quanta", 35.0 },
                                                                                                                  { "Apreo", 35.0 },
                                                                                                                  { "Quattro", 35.0 },
                                                                                                                  { "Teneo", 31.0 },
                                                                                                                  { "Scios", 31.0 },
                                                                                                                  { "Scios2", 31.0 },
                                                                                                                  { "Scios 2", 31.0 },
                                                                                                              };

        public static double GetXrayDetectorAngleBackup(string semType)
        {
            // The null check comes first because Dictionary.TryGetValue throws on a null key. For
            // example, "teneo" gives 31, while "Scios 3" or null gives 35.
            return semType != null && EdsDetectorAngle.TryGetValue(semType, out double value) ? value : 35;
        }

        public static IReadOnlyList<string> GetSemForEdsDetectorAngle(double edsDetectorAngle)
        {
            // Uses a 0.01 tolerance rather than exact double equality. For example, 35.0 gives the
            // four 35-degree names, 38.005 gives only "Mobile", and 36 gives an empty list.
            return EdsDetectorAngle.Where(kvp => Math.Abs(kvp.Value - edsDetectorAngle) < 0.01).Select(kvp => kvp.Key).ToList();
        }
    }
}
