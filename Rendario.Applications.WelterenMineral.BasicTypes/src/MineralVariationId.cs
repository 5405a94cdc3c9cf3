/*
 * Identifies a mineral variation by a Guid plus an optional debug description, and converts ids to
 * and from the description text held in the mineral database. The converter resolves
 * IMineralDatabase from the service locator when it is constructed. It searches Variations by
 * Description when converting from a string and indexes VariationsById when converting to one. The
 * two concrete subclasses add nothing but their type, which shows up in AsUniqueString.
 * MineralVariationId overrides neither Equals nor GetHashCode, so ids compare by reference.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using CommonServiceLocator;

namespace Rendario.Applications.WelterenMineral.BasicTypes
{
    public class MineralVariationIdTypeConverter: TypeConverter
    {
        private readonly IMineralDatabase _mineralDatabase;

        public MineralVariationIdTypeConverter()
        {
            // Resolved once per converter instance, so the service locator must be configured
            // before the converter is created.
            _mineralDatabase = ServiceLocator.Current.GetInstance<IMineralDatabase>();
        }
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            if (sourceType == typeof(string))
            {
                return true;
            }
            return base.CanConvertFrom(context, sourceType);
        }

        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            if (destinationType == typeof(string))
            {
                return true;
            }
            return base.CanConvertTo(context, destinationType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
        {
            var variationName = (string)value;
            
                // Matches Description with case-sensitive ordinal string.Equals and ignores
                // culture; duplicate descriptions resolve to the first in Variations order, and no
                // match makes First throw InvalidOperationException.
                return _mineralDatabase.Variations.First(m => m.Description.Equals(variationName)).Id;
        }

        public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
        {
            var variationId = (MineralVariationId) value;

                // destinationType is not checked here; the result is always the description
                // string.
                return _mineralDatabase.VariationsById[variationId].Description;
        }

    }

    [TypeConverter(typeof(MineralVariationIdTypeConverter))]
    public abstract class MineralVariationId
    {
        private readonly Guid _guid;
        private readonly string _debugDescription;

        protected MineralVariationId() : this(null)
        {
        }

        protected MineralVariationId(string debugDescription)
        {
            // Each construction without an explicit Guid draws a new random one.
            _guid = Guid.NewGuid();
            _debugDescription = debugDescription;
        }

        protected MineralVariationId(string debugDescription, Guid guid)
        {
            _debugDescription = debugDescription;
            _guid = guid;
        }

        public static MineralVariationId CreateAnonymous()
        {
            return CreateAnonymous(null);
        }

        public static MineralVariationId CreateAnonymous(string debugDescription)
        {
            return new MineralVariationIdStandard(debugDescription);
        }

        /// <summary>
        /// Unlike MineralId's fixed values, these get random Guids when the type is initialized, so
        /// they differ on every run and carry a null debug description.
        /// </summary>
        private static readonly MineralVariationId UnclassifiedInstance = CreateAnonymous();
        public static MineralVariationId Unclassified => UnclassifiedInstance;

        private static readonly MineralVariationId UnmeasuredInstance = CreateAnonymous();
        public static MineralVariationId Unmeasured => UnmeasuredInstance;

        public Guid AsGuid => _guid;

        /// <summary>
        /// With a null description this starts with a hyphen, for example
        /// "-MineralVariationIdStandard-" followed by the Guid.
        /// </summary>
        public string AsUniqueString => $"{_debugDescription}-{GetType().Name}-{_guid.ToString()}";

        public override string ToString()
        {
            return AsUniqueString;
        }

        /// <summary>
        /// May return null, for example for Unclassified and Unmeasured.
        /// </summary>
        public string AsReadableString()
        {
            return _debugDescription;
        }
    }

    public class MineralVariationIdStandard : MineralVariationId
    {
        public MineralVariationIdStandard() : this(null)
        {
        }

        public MineralVariationIdStandard(string debugDescription) : base(debugDescription)
        {
        }

        public MineralVariationIdStandard(string debugDescription, Guid guid) : base(debugDescription, guid)
        {
        }
    }

    public class MineralVariationIdWithSubstitution : MineralVariationId
    {
        public MineralVariationIdWithSubstitution() : this(null)
        {
        }

        public MineralVariationIdWithSubstitution(string debugDescription) : base(debugDescription)
        {
        }

        public MineralVariationIdWithSubstitution(string debugDescription, Guid guid) : base(debugDescription, guid)
        {
        }
    }
}
