/*
 * Holds a microscope setup as a value: the SEM model name, the X-ray detector model name and the
 * beam voltage in keV. The two names pass through DeviceNameMangler whenever they are assigned,
 * including in the constructors. Each setter raises change events under its own name and under the
 * ISemConfiguration member name, because the interface members are implemented explicitly on top
 * of the same fields. Equality goes through IsIdenticalTo, and the hash uses only the two names.
 */
using Rendario.Applications.WelterenMineral.BasicTypes.Hardware;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    [ComplexType]
    public class SystemConfiguration : DataModelValueTypeValidationBase, ISemConfiguration
    {
        /// <summary>
        /// One shared instance with null names and NaN voltage. NaN differs from the initial 0, so
        /// the voltage setter does store it.
        /// </summary>
        private static readonly SystemConfiguration UnknownObject = new SystemConfiguration(null, null, double.NaN);

        public static SystemConfiguration Unknown
        {
            get { return UnknownObject; }
        }

        [Required]
        public virtual string SEMModel
        {
            get { return _semModel; }
            protected set
            {
                // The incoming raw name is compared with the stored mangled name. If mangling
                // changes the text, assigning the same raw name again still stores it and raises
                // both events.
                if (string.Equals(_semModel, value))
                    return;
                _semModel = DeviceNameMangler.GetSemName(value);
                // The interface-qualified name is raised so listeners bound through
                // ISemConfiguration.SemType also refresh.
                RaisePropertyChanged("Rendario.Applications.WelterenMineral.BasicTypes.ISemConfiguration.SemType");
                RaisePropertyChanged("SEMModel");
            }
        }
        private string _semModel;

        [Required]
        public virtual string XRayDetectorModel
        {
            get { return _xrayDetectorModel; }
            protected set
            {
                if (string.Equals(_xrayDetectorModel, value))
                    return;
                _xrayDetectorModel = DeviceNameMangler.GetXrayDetectorName(value);
                RaisePropertyChanged("Rendario.Applications.WelterenMineral.BasicTypes.ISemConfiguration.XrayDetector");
                RaisePropertyChanged("XRayDetectorModel");
            }
        }
        private string _xrayDetectorModel;

        [Required]
        public virtual double BeamVoltageKeV
        {
            get { return _beamVoltageKeV; }
            protected set
            {
                // NaN never equals itself, so assigning NaN again always raises both events.
                if (_beamVoltageKeV == value)
                    return;
                _beamVoltageKeV = value;
                RaisePropertyChanged("Rendario.Applications.WelterenMineral.BasicTypes.ISemConfiguration.BeamVoltageKV");
                RaisePropertyChanged("BeamVoltageKeV");
            }
        }
        private double _beamVoltageKeV;

        public SystemConfiguration(string semModel, string xrayDetectorModel, double beamVoltageKeV)
        {
            SEMModel = semModel;
            XRayDetectorModel = xrayDetectorModel;
            BeamVoltageKeV = beamVoltageKeV;
        }

        /// <summary>
        /// Copying through the main constructor runs the names through the mangler once more. A
        /// null configuration throws NullReferenceException.
        /// </summary>
        public SystemConfiguration(ISemConfiguration configuration) : this(configuration.SemType, configuration.XrayDetector, configuration.BeamVoltageKV)
        {
            // Nothing.
        }


        /// <summary>
        /// Leaves the names null and the voltage 0 for code that fills the values in later through
        /// the protected setters.
        /// </summary>
        protected SystemConfiguration()
        {
        }

        double ISemConfiguration.BeamVoltageKV
        {
            get { return BeamVoltageKeV; }
        }

        string ISemConfiguration.XrayDetector
        {
            get { return XRayDetectorModel; }
        }

        string ISemConfiguration.SemType
        {
            get { return SEMModel; }
        }

        public override string ToString()
        {
            return $"SEMModel: {SEMModel}, XRayDetectorModel: {XRayDetectorModel}, BeamVoltageKeV: {BeamVoltageKeV}";
        }


        public bool Equals(SystemConfiguration other)
        {
            return this.IsIdenticalTo(other);
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            if (ReferenceEquals(this, obj))
                return true;

            var other = obj as SystemConfiguration;

            return other != null && Equals(other);
        }

        /// <summary>
        /// Nulls hash as empty strings. The voltage is not included, so setups that differ only in
        /// kV share a hash code.
        /// </summary>
        public override int GetHashCode()
        {
            return (SEMModel ?? "").GetHashCode() ^
                   (XRayDetectorModel ?? "").GetHashCode();
        }
    }
}
