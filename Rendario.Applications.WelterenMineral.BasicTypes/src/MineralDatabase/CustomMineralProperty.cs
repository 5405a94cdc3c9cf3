/*
 * Describes a named mineral property with a data type tag and a unit. The numeric and boolean
 * subclasses set the tag through the base constructor and add a nullable value. The density
 * subclass fixes the name to "Density" and the unit to g/cm^3 through shared static strings, so
 * only its value varies.
 */
using Rendario.Applications.WelterenMineral.BasicTypes.Models;

namespace Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase
{
    public class DensityMineralProperty : CustomNumericMineralProperty
    {
        public static readonly string DensityUnits = "g/cm^3";
        public static readonly string PropertyDescriptor = "Density";
        public DensityMineralProperty(double density) : base(PropertyDescriptor, density, DensityUnits)
        {
        }
    }

    public class CustomMineralProperty
    {
        public CustomMineralProperty(string name, TypeEnum propertyDataType, string unit)
        {
            Name = name;
            PropertyDataType = propertyDataType;
            Unit = unit;
        }

        public string Name { get; set; }

        public TypeEnum PropertyDataType { get; set; }

        public string Unit { get; set; }
    }

    public class CustomNumericMineralProperty : CustomMineralProperty
    {
        /// <summary>
        /// PropertyDataType starts as Numeric here and as Bool in the boolean subclass; its public
        /// setter can still change it.
        /// </summary>
        public CustomNumericMineralProperty(string name, double? value, string unit) : base(name, TypeEnum.Numeric, unit)
        {
            Value = value;
            Unit = unit;
        }

        public double? Value { get; set; }
    }

    public class CustomBooleanMineralProperty : CustomMineralProperty
    {
        public CustomBooleanMineralProperty(string name, bool? value, string unit) : base(name, TypeEnum.Bool, unit)
        {
            Value = value;
            Unit = unit;
        }

        public bool? Value { get; set; }
    }
}
