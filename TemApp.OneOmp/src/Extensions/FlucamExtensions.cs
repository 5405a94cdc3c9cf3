/*
 * Supplies a fixed sensitivity table for each of the two FluCam models Os25_1 and Os25_2, as a
 * lazily produced sequence of FluCamSettings built from four-value tuples.
 */
using System.Collections.Generic;
using Rendario.Applications.Common.Omp.Interface;

namespace TemApp.OneOmp.Extensions
{
    public static class FlucamExtensions
    {
        /// <summary>
        /// As an iterator, this runs nothing at the call. The "No such table." FluCamException for
        /// an unlisted model surfaces only when the caller starts enumerating, and each enumeration
        /// replays the rows from the start.
        /// </summary>
        public static IEnumerable<FluCamSettings> ToSensitivityTable(this FluCamModelType cameraType)
        {
            switch (cameraType)
            {
                case FluCamModelType.Os25_1:
                    {
                        // Rows come in a fixed order, and each tuple is converted to
                        // FluCamSettings as it is returned; the first row is the only one whose
                        // last value differs from 0.95.
                        yield return (0.0001, 0.7, 0.2, 2.0);
                        yield return (0.0002, 0.7, 0.2, 0.95);
                        yield return (0.0004, 0.7, 0.2, 0.95);
                        yield return (0.0008, 0.7, 0.2, 0.95);
                        yield return (0.0016, 0.7, 0.2, 0.95);
                        yield return (0.0032, 0.7, 0.2, 0.95);
                        yield return (0.0064, 0.7, 0.2, 0.95);
                        yield return (0.0128, 0.7, 0.2, 0.95);
                        yield return (0.025, 0.7, 0.2, 0.95);
                        yield return (0.025, 1.4, 0.2, 0.95);
                        yield return (0.05, 1.4, 0.2, 0.95);
                        yield return (0.1, 1.4, 0.2, 0.95);
                        yield return (0.1, 2.8, 0.2, 0.95);
                        break;
                    }
                case FluCamModelType.Os25_2:
                    {
                        // The two tables hold 13 rows each and match except for rows 10 and 11.
                        yield return (0.0001, 0.7, 0.2, 2.0);
                        yield return (0.0002, 0.7, 0.2, 0.95);
                        yield return (0.0004, 0.7, 0.2, 0.95);
                        yield return (0.0008, 0.7, 0.2, 0.95);
                        yield return (0.0016, 0.7, 0.2, 0.95);
                        yield return (0.0032, 0.7, 0.2, 0.95);
                        yield return (0.0064, 0.7, 0.2, 0.95);
                        yield return (0.0128, 0.7, 0.2, 0.95);
                        yield return (0.025, 0.7, 0.2, 0.95);
                        yield return (0.05, 0.7, 0.2, 0.95);
                        yield return (0.1, 0.7, 0.2, 0.95);
                        yield return (0.1, 1.4, 0.2, 0.95);
                        yield return (0.1, 2.8, 0.2, 0.95);
                        break;
                    }
                default:
                    {
                        throw new FluCamException("No such table.");
                    }
            }
        }
    }
}
