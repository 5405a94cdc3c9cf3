/*
 * Supplies fixed magnification calibrations keyed by camera name. The static constructor reads the
 * hard-coded table once, numbers each distinct nominal value and optics combination from 1 upward,
 * and builds a per-camera list of calibrated magnifications carrying those numbers. Every lookup
 * goes through GetCalibratedMagnifications, which falls back to the Default camera's list for
 * names not in the table.
 */
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.Common.Omp.Interface;

namespace Rendario.Applications.Common.CalibrationsAccess.Offline
{
    internal static class OfflineNominalAndCalibratedMagnifications
    {
        private const string DefaultCameraName = "Default";
        private static readonly IDictionary<uint, double> NominalMagnifications;
        private static readonly IDictionary<string, List<CalibratedMagnification>> CalibratedMagnifications;


        static OfflineNominalAndCalibratedMagnifications()
        {
            // Groups span cameras, so one index means the same nominal setting on every camera
            // that has it; sorted, the table gives 100 LOWMAG → 1, 500 LOWMAG → 2, 1200 SA LOWRES
            // → 3, 5000 → 4, 20000 → 5, 100000 → 6.
            var indexedGroups = Calibrations()
                .GroupBy(c => new { c.NominalValue, c.OpticalMode, c.OpticalSubMode })
                .OrderBy(g => g.Key.NominalValue)
                .ThenBy(g => g.Key.OpticalMode)
                .ThenBy(g => g.Key.OpticalSubMode)
                .Select((group, index) => new { MagnificationIndex = index + 1, Group = group })
                .ToArray();

            var indexedMags = indexedGroups.SelectMany(m => m.Group, (m, c) => new { c, m.MagnificationIndex });

            NominalMagnifications = new SortedList<uint, double>(indexedGroups.ToDictionary(m => (uint)m.MagnificationIndex, m => m.Group.Key.NominalValue));

            // SelectMany and GroupBy keep row order, so each camera's list ascends by nominal
            // value, which GetNearestCalibratedMagnification relies on; Orius has no 1200 row, so
            // its list skips index 3.
            CalibratedMagnifications = indexedMags.GroupBy(c => c.c.CameraName)
                .Select(g => new { g.Key, Magnifications = g.Select(c => c.c.ToCalibratedMagnification(c.MagnificationIndex)) })
                .ToDictionary(g => g.Key, g => g.Magnifications.ToList());
        }

        /// <summary>
        /// Adding a new nominal setting here shifts the index of every higher group.
        /// </summary>
        private static Calibration[] Calibrations()
        {
            return new[]
            {
                // Orius
                new Calibration("Orius", 100, 90, OpticalMode.LOWMAG, null),
                new Calibration("Orius", 500, 550, OpticalMode.LOWMAG, null),
                new Calibration("Orius", 5000, 5500, OpticalMode.SA, OpticalSubMode.HIGHRES),
                new Calibration("Orius", 20000, 18000, OpticalMode.SA, OpticalSubMode.HIGHRES),
                new Calibration("Orius", 100000, 110000, OpticalMode.SA, OpticalSubMode.DIFFR),

                // Default
                new Calibration(DefaultCameraName, 100, 110, OpticalMode.LOWMAG, null),
                new Calibration(DefaultCameraName, 500, 450, OpticalMode.LOWMAG, null),
                new Calibration(DefaultCameraName, 1200, 1320, OpticalMode.SA, OpticalSubMode.LOWRES),
                new Calibration(DefaultCameraName, 5000, 4500, OpticalMode.SA, OpticalSubMode.HIGHRES),
                new Calibration(DefaultCameraName, 20000, 22000, OpticalMode.SA, OpticalSubMode.HIGHRES),
                new Calibration(DefaultCameraName, 100000, 90000, OpticalMode.SA, OpticalSubMode.DIFFR)
            };
        }

        internal static List<CalibratedMagnification> GetCalibratedMagnifications(string cameraName)
        {
            // The returned list is the stored instance, so a caller changing it alters later
            // lookups.
            if (!CalibratedMagnifications.TryGetValue(cameraName, out var mags))
            {
                mags = CalibratedMagnifications[DefaultCameraName];
            }

            return mags;
        }

        internal static double GetCalibratedMagnification(string cameraName, int index)
        {
            // A camera lacking the index yields 0, e.g. Orius with index 3.
            var mag = GetCalibratedMagnifications(cameraName).FirstOrDefault(m => m.Index == index);
            if (mag == null)
            {
                return 0;
            }

            return mag.CalibratedValue;
        }

        internal static bool IsCalibrated(string cameraName, int index)
        {
            // Orius with index 3 gives false, Default with index 3 gives true.
            var mag = GetCalibratedMagnifications(cameraName).FirstOrDefault(m => m.Index == index);
            if (mag == null)
            {
                return false;
            }

            return true;
        }

        internal static CalibratedMagnification GetNearestCalibratedMagnification(string cameraName, int nominalValue)
        {
            var magnifications = GetCalibratedMagnifications(cameraName);
            // Takes the first entry at or above the requested value, or the lowest entry when none
            // qualifies: Orius with 1200 gives 5000, with 150000 gives 100.
            return magnifications.FirstOrDefault(m => m.NominalValue >= nominalValue) ?? magnifications.First();
        }

        private class Calibration
        {
            public Calibration(string cameraName, double nominalValue, double calibratedValue, OpticalMode? opticalMode, OpticalSubMode? opticalSubMode)
            {
                CameraName = cameraName;
                NominalValue = nominalValue;
                CalibratedValue = calibratedValue;
                OpticalMode = opticalMode;
                OpticalSubMode = opticalSubMode;
            }

            public string CameraName { get; }
            public double NominalValue { get; }
            public double CalibratedValue { get; }
            public OpticalMode? OpticalMode { get; }
            public OpticalSubMode? OpticalSubMode { get; }

            public CalibratedMagnification ToCalibratedMagnification(int magnificationIndex)
            {
                return new CalibratedMagnification(NominalValue, CalibratedValue, magnificationIndex, OpticalMode, OpticalSubMode, null, null);
            }

        }
    }
}
