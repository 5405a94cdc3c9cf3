/*
 * Holds EDS system calibration values behind the IEdsSystemCalibration interface. An abstract base
 * stores an optional Mn FWHM, a count-rate factor and an optional legacy spectral-engine
 * configuration, and two subclasses decide which of these are set. SystemCalibration always passes
 * a FWHM and a null engine, while SystemCalibrationLegacy passes a null FWHM and an engine. The
 * base implements the interface members explicitly, so each subclass re-exposes the values it sets
 * by casting itself to the interface. Equality and hashing compare all three stored values.
 */
using System;

namespace Rendario.Applications.WelterenMineral.BasicTypes
{
    public class SystemCalibration : MeasurementEdsCalibration
    {
        

        public SystemCalibration(double currentMnFwhmKv, double countRateCalibration):base(
            currentMnFwhmKv: currentMnFwhmKv,
            countRateCalibration: countRateCalibration,
            spectralEngineCalibration: null)
        {
        }

        /// <summary>
        /// Value cannot throw here, because the only constructor passes a non-null double to the
        /// base.
        /// </summary>
        public double CurrentMnFwhmKv => ((IEdsSystemCalibration)this).CurrentMnFwhmKv.Value;
        public double CountRateCalibration => ((IEdsSystemCalibration)this).CountRateCalibration;


    }

    public class SystemCalibrationLegacy : MeasurementEdsCalibration
    {
        public SystemCalibrationLegacy(double countRateCalibration, ISystemLegacyConfiguration spectralEngineCalibration)
            :base(currentMnFwhmKv:null, countRateCalibration: countRateCalibration, spectralEngineCalibration:spectralEngineCalibration)
        {
        }

        /// <summary>
        /// A calibration that changes nothing: unit count rate and an uncalibrated (bypass) spectral engine.
        /// </summary>
        public static SystemCalibrationLegacy CreateNoOpCalibration()
        {
            // Count rate 1.0 with a configuration whose five coefficients are all NaN, so its
            // IsCalibrated is false.
            return new SystemCalibrationLegacy(1.0, new SystemLegacyConfiguration());
        }

        public double CountRateCalibration => ((IEdsSystemCalibration)this).CountRateCalibration;
        public ISystemLegacyConfiguration SpectralEngineCalibration => ((IEdsSystemCalibration)this).SpectralEngineCalibration;
    }

    public abstract class MeasurementEdsCalibration : IEdsSystemCalibration
    {
        private readonly double? _currentMnFwhmKv;
        private readonly double _countRateCalibration;
        private readonly ISystemLegacyConfiguration _spectralEngineCalibration;

        protected MeasurementEdsCalibration(double? currentMnFwhmKv , double countRateCalibration, ISystemLegacyConfiguration spectralEngineCalibration)
        {
            _currentMnFwhmKv = currentMnFwhmKv;
            _countRateCalibration = countRateCalibration;
            _spectralEngineCalibration = spectralEngineCalibration;
        }

        double? IEdsSystemCalibration.CurrentMnFwhmKv => _currentMnFwhmKv;
        double IEdsSystemCalibration.CountRateCalibration => _countRateCalibration;
        ISystemLegacyConfiguration IEdsSystemCalibration.SpectralEngineCalibration => _spectralEngineCalibration;

        /// <summary>
        /// Reads the other side through the interface, so any IEdsSystemCalibration with the same
        /// FWHM, count rate and engine compares equal, not only instances of this hierarchy. The
        /// engine is compared with object.Equals, which handles null on either side.
        /// </summary>
        protected bool Equals(IEdsSystemCalibration other)
        {
            return _currentMnFwhmKv.Equals(other.CurrentMnFwhmKv)
                   && _countRateCalibration.Equals(other.CountRateCalibration)
                   && Equals(_spectralEngineCalibration, other.SpectralEngineCalibration);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if(!(obj is IEdsSystemCalibration)) return false;
            return Equals((IEdsSystemCalibration) obj);
        }

        /// <summary>
        /// XORs the three hashes and uses 0 for a null engine. Values that are equal under Equals
        /// therefore hash equal, as long as the engine type's own hash agrees with its Equals.
        /// </summary>
        public override int GetHashCode()
        {
            return _currentMnFwhmKv.GetHashCode()
                   ^ _countRateCalibration.GetHashCode()
                   ^ (_spectralEngineCalibration != null ? _spectralEngineCalibration.GetHashCode() : 0);
        }
    }
}
