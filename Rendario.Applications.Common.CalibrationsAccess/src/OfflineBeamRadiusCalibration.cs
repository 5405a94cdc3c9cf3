/*
 * Simulates beam radius calibration from live illumination state read through OmpFactory.
 * GetBeamRadius() snapshots intensity, spot index, probe mode and beam diameter into an Optics
 * object. It hands that snapshot to the Optics overload, which ignores it and returns a fixed
 * radius unless the condenser is in two-lens mode.
 */
using Rendario.Applications.Common.Logging;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Omp.Interface.HelperClasses;
using Rendario.Common.Types;
using System;

namespace Rendario.Applications.Common.CalibrationsAccess.Offline
{
    internal class OfflineBeamRadiusCalibration : OfflineCalibrationBase, IBeamRadiusCalibration
    {
        public OfflineBeamRadiusCalibration(ICalibrationService parent) : base(parent)
        {
        }

        public double GetBeamRadius()
        {
            return GetBeamRadius(GetCurrentContext());
        }

        /// <summary>
        /// The NotSupportedException for two-lens mode is caught together with any failure while
        /// reading the instrument. Either is rethrown as CalibrationsAccessException, with the
        /// original as the inner exception. Otherwise the radius is the constant 0.000001, whatever
        /// the context holds.
        /// </summary>
        public double GetBeamRadius(Rendario.SharedObjects.Optics context)
        {
            double beamRadius = 0.0;
            try
            {
                if (OmpFactory.Instrument.Column.Optics.Illumination.CondenserMode == CondenserMode.TwoLens)
                {
                    throw new NotSupportedException("GetBeamDiameter is currently not supported for 2-lens mode.");
                }

                beamRadius = 0.000001;
            }
            catch (Exception ex)
            {
                throw new CalibrationsAccessException("Exception while trying to retrieve the beam diameter", ex);
            }

            return beamRadius;
        }

        /// <summary>
        /// The beam diameter is copied from the illuminated area only in one-lens mode; any other
        /// condenser mode records 0.0. The spot size index is cast to a nullable int.
        /// </summary>
        public Rendario.SharedObjects.Optics GetCurrentContext()
        {
            IIllumination illumination = OmpFactory.Instrument.Column.Optics.Illumination;
            Rendario.SharedObjects.Optics optics = new Rendario.SharedObjects.Optics();
            optics.Intensity = illumination.Intensity;
            optics.SpotIndex = (int?)illumination.SpotSizeIndex;
            optics.ProbeMode = illumination.ProbeMode;
            if (OmpFactory.Instrument.Column.Optics.Illumination.CondenserMode == CondenserMode.OneLens)
            {

                optics.BeamDiameter = illumination.IlluminatedAreaDiameter;
            }
            else
            {
                optics.BeamDiameter = 0.0;
            }
            return optics;
        }

        public double GetBeamRadius(MicroscopeImagingContext context, double intensity)
        {
            throw new NotImplementedException();
        }

        public DateTime GetCalibrationDate(MicroscopeImagingContext context)
        {
            throw new NotImplementedException();
        }

        public double GetIntensity(MicroscopeImagingContext context, double beamRadius, BeamRadiusCalibrationFocusMode focusMode)
        {
            throw new NotImplementedException();
        }

        public double GetBeamCrossoverIntensity(MicroscopeImagingContext context)
        {
            throw new NotImplementedException();
        }

        public double GetMaxReacheableBeamRadius(MicroscopeImagingContext context, BeamRadiusCalibrationFocusMode focusMode)
        {
            throw new NotImplementedException();
        }

        public bool IsCalibrated(MicroscopeImagingContext context)
        {
            throw new NotImplementedException();
        }
    }
}
