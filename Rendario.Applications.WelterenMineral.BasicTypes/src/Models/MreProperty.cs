using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Runtime.CompilerServices;
using Rendario.Applications.WelterenMineral.BasicTypes.Models.Validation;
using Rendario.Applications.WelterenMineral.Utils;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    /// <summary>
    /// Base class for all properties associated with a mineral reference, such as
    /// spectra properties and mineral properties.
    /// Note that it is easier to annotate properties in the subclasses, since you can't impose a virtual
    /// requirement in an abstract class
    /// </summary>
    public abstract class MreProperty : DataModelValidationBase
    {
        /// <summary>
        /// These fields hold per-instance state that is computed lazily and not stored.
        /// </summary>
        [NotMapped]
        private bool isCustomValidationInitialized;

        [NotMapped]
        private Func<object, string> customValueValidation;

        /// <summary>
        /// Entity framework.  You shouldn't need to use this.
        /// </summary>
        public MreProperty()
        {
        }

        /// <summary>
        /// Creates a property for the given property descriptor.
        /// </summary>
        /// <param name="propertyDescriptor">The property descriptor; must not be null.</param>
        public MreProperty(PropertyDescriptor propertyDescriptor)
        {
            if (propertyDescriptor == null)
            {
                // A property always needs a descriptor when built in code, because Value
                // dispatches on its data type.
                throw new ArgumentNullException("property descriptor cannot be null");
            }

            this.PropertyDescriptor = propertyDescriptor;
        }

        private PropertyDescriptor _propertyDescriptor;

        /// <summary>
        /// Contains properties such as the name the property, value type, etc. and is a many to one(ish) relationship. We
        /// will still need to be able to create PropertyDescriptors without creating MineralProperties, since this is
        /// how the mineral editor must work.
        /// </summary>
        [ForeignKey("PropertyDescriptorId")]
        public virtual PropertyDescriptor PropertyDescriptor
        {
            get
            {
                return _propertyDescriptor;
            }
            set
            {
                if (Equals(_propertyDescriptor, value))
                {
                    return;
                }

                _propertyDescriptor = value;
                // Value is derived from the descriptor's data type, so a new descriptor can change
                // what Value returns.
                RaisePropertyChanged(nameof(Value));
                RaisePropertyChanged();
            }
        }

        private Guid _propertyDescriptorId;

        /// <summary>
        /// Gets or sets the property descriptor identifier.
        /// </summary>
        /// <value>
        /// The property descriptor identifier.
        /// </value>
        [Column("PropertyDescriptor_Id")]
        public virtual Guid PropertyDescriptorId
        {
            get => _propertyDescriptorId;
            protected set
            {
                if (EqualityComparer<Guid>.Default.Equals(_propertyDescriptorId, value)) { return; }
                _propertyDescriptorId = value;
                RaisePropertyChanged();
            }
        }

        ///<summary>Gets or sets the value, which is a function of PropertyDescriptor.DataType</summary>
        /// <exception cref="NotImplementedException">Unknown PropertyDescriptor.DataType</exception>
        /// <exception cref="InvalidCastException">This property value can't be cast to expected type</exception>
        [NotMapped]
        [CustomValidation(typeof(MreProperty), nameof(ValueValidation))]
        public object Value
        {
            get
            {
                // Without a descriptor there is no data type, so Value reads as null.
                if (this.PropertyDescriptor != null)
                {
                    switch (this.PropertyDescriptor.DataType)
                    {
                        case TypeEnum.String:
                            return this.ValueText;
                        case TypeEnum.Bool:
                            return this.ValueBoolean;
                        case TypeEnum.Numeric:
                            return this.ValueDouble;
                        default:
                            throw new NotImplementedException($"Unsupported type : {PropertyDescriptor.DataType}");
                    }
                }

                return null;
            }
            set
            {
                // An unchanged value is skipped, which also avoids conversion errors when
                // re-assigning what is already stored.
                if (Equals(Value, value)) { return; }

                // Conversions use the invariant culture so a string like "1.5" parses the same
                // regardless of the user's locale.
                using (CultureBlock.UseInvariantCulture())
                {
                    // The setter requires a descriptor; with none it throws, unlike the getter
                    // which returns null.
                    var dataType = PropertyDescriptor.DataType;
                    switch (dataType)
                    {
                        case TypeEnum.String:
                            ValueText = (string)value;
                            break;
                        case TypeEnum.Bool:
                            // Convert.ToBoolean of null gives false, so a bool property cannot be
                            // cleared back to null through Value.
                            ValueBoolean = Convert.ToBoolean(value);
                            break;
                        case TypeEnum.Numeric:
                            // Null is kept as null for numeric values instead of becoming 0.
                            ValueDouble = value == null ? (double?)null : Convert.ToDouble(value);
                            break;
                        default:
                            throw new NotImplementedException($"Unsupported type : {PropertyDescriptor.DataType}");
                    }
                }

                RaisePropertyChanged();
            }
        }

        private double? _value;
        /// <summary>
        /// Useful for vectorized operations (eg: Average, etc.)
        /// </summary>
        public double? ValueDouble
        {
            get
            {
                return _value;
            }
            protected set
            {
                if (Nullable.Equals(_value, value)) { return; }
                _value = value;
                // Value is announced along with the typed field because it reads from this field.
                RaisePropertyChanged(nameof(Value));
                RaisePropertyChanged();
            }
        }

        private string _stringValue;
        /// <summary>
        /// Useful for vectorized operations (eg: Average, etc.)
        /// </summary>
        public string ValueText
        {
            get
            {
                return _stringValue;
            }
            protected set
            {
                if (string.Equals(_stringValue, value, StringComparison.Ordinal)) { return; }
                _stringValue = value;
                RaisePropertyChanged(nameof(Value));
                RaisePropertyChanged();
            }
        }

        private bool? _boolValue;
        /// <summary>
        /// Useful for vectorized operations (eg: Average, etc.)
        /// </summary>
        public bool? ValueBoolean
        {
            get
            {
                return _boolValue;
            }
            protected set
            {
                if (Nullable.Equals(_boolValue, value)) { return; }
                _boolValue = value;
                RaisePropertyChanged(nameof(Value));
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Validation method on the MreProperty.Value property for decorated properties
        /// </summary>
        /// <param name="value">The original value from this MreProperty.Value</param>
        /// <param name="context">The context contains the context of this property so that inside this method we can access
        /// the name, description and value of this object.
        /// </param>
        /// <returns><see cref="ValidationResult"/></returns>
        public static ValidationResult ValueValidation(object value, ValidationContext context)
        {
            var property = (MreProperty)context.ObjectInstance;

            // If the property descriptor hasn't been set yet, do nothing.  This can't actually set any error message
            // because we have no idea if the user is expected to enter a value yet -- it's null until certain properties
            // are set up.  Some people call this before the parent object has been saved by ef, so it's all null.
            if (property.PropertyDescriptor == null)
            {
                return ValidationResult.Success;
            }

            var messages = new List<ValidationMessage>();

            /////////////////////////// Check that a value is set in a case that one is required ///////////////////////////
            if (!property.PropertyDescriptor.IsOptional && !property.PropertyDescriptor.IsCustom)
            {
                if (value == null || (value is string asString && string.IsNullOrWhiteSpace(asString)))
                {
                    messages.Add(
                        new ValidationMessage(
                            MessageType.Error,
                            property,
                            context.MemberName,
                            $@"Property {property.PropertyDescriptor.Name} is invalid: A value is required"));
                }
                else if (property.PropertyDescriptor.DataType == TypeEnum.Numeric
                         && property.PropertyDescriptor.MinRange != null
                         && property.PropertyDescriptor.MaxRange != null)
                {
                    var asDouble = Convert.ToDouble(value);
                    if (asDouble < property.PropertyDescriptor.MinRange
                        || asDouble > property.PropertyDescriptor.MaxRange)
                    {
                        messages.Add(
                            new ValidationMessage(
                                MessageType.Error,
                                property,
                                context.MemberName,
                                $@"Property {property.PropertyDescriptor.Name} is invalid: The value must be between {property.PropertyDescriptor.MinRange} and {property.PropertyDescriptor.MaxRange}"));
                    }
                }
            }

            /////////////////////////// A special case of validation for special properties ///////////////////////////
            if (!property.isCustomValidationInitialized)
            {
                property.customValueValidation = GetCustomValidation(property.PropertyDescriptor.Id);
                property.isCustomValidationInitialized = true;
            }

            if (property.customValueValidation != null)
            {
                var validationMessage = property.customValueValidation(value);
                // Custom checks return null or empty for success and a message otherwise.
                if (!string.IsNullOrEmpty(validationMessage))
                {
                    messages.Add(new ValidationMessage(MessageType.Error, property, context.MemberName, validationMessage));
                }
            }

            /////////////////////////// A special case of validation for spectra only -- custom properties are required ///////////////////////////
            if (property.PropertyDescriptor.ParentType == ParentTypeEnum.Spectrum && property.PropertyDescriptor.IsCustom)
            {
                if (value == null)
                {
                    messages.Add(
                        new ValidationMessage(
                            MessageType.Warning,
                            property,
                            context.MemberName,
                            $"Property {property.PropertyDescriptor.Name} must be entered. The default value is {property.PropertyDescriptor.DefaultValue}"));
                }
                else if (property.PropertyDescriptor.DataType == TypeEnum.Numeric)
                {
                    // If either bound is null the comparisons are false, so no range error is
                    // raised.
                    var asDouble = Convert.ToDouble(value);
                    if (asDouble < property.PropertyDescriptor.MinRange || asDouble > property.PropertyDescriptor.MaxRange)
                    {
                        messages.Add(
                            new ValidationMessage(
                                MessageType.Error,
                                property,
                                context.MemberName,
                                $@"Property {property.PropertyDescriptor.Name} is invalid: The value must be between {property.PropertyDescriptor.MinRange} and {property.PropertyDescriptor.MaxRange}. The default value is {property.PropertyDescriptor.DefaultValue}."));
                    }
                }
            }

            /////////////////////////// Now an actual result ///////////////////////////
            if (messages.Any())
            {
                return new AggregateValidationResult(messages);
            }

            return ValidationResult.Success;
        }

        private static readonly PropertyDescriptorId deadTimeGuid = new PropertyDescriptorId(new Guid("CEE0AB31-C96E-496B-B069-CC9D60613E6E"));
        private static readonly PropertyDescriptorId MnFWHMGuid = new PropertyDescriptorId(new Guid("26CABF04-78CE-4771-AE9D-B1CB1F7C78CD"));
        private static readonly PropertyDescriptorId TotalCountsGuid = new PropertyDescriptorId (new Guid("F0C1A337-ECD7-4F1C-A540-B3EF7DA6F770"));

        /// <summary>
        /// Maps fixed descriptor ids to acquisition quality checks for reference spectra;
        /// descriptors not listed have no custom check.
        /// </summary>
        private static readonly Dictionary<PropertyDescriptorId, Func<object, string>> propertyValidationMethods = new Dictionary<PropertyDescriptorId, Func<object, string>>
        {
            { deadTimeGuid, DeadTimeValidation },
            { MnFWHMGuid, MnFWHMValidation },
            { TotalCountsGuid, TotalCountsValidation },
        };

        private static Func<object, string> GetCustomValidation(PropertyDescriptorId id)
        {
            propertyValidationMethods.TryGetValue(id, out Func<object, string> result);
            return result;
        }

        internal static string TotalCountsValidation(object value)
        {
            // Only boxed doubles are accepted; any other type, including null, returns a type
            // error.
            if (value is double asDouble)
            {
                // The limit is exclusive below: 99,999 counts fail and 100,000 pass.
                if (asDouble < 100_000)
                {
                    return $@"Please collect more X-rays for the reference spectra - the number of X-ray counts was {value} but needs to exceed 100,000. RENDARIO recommends 1,000,000 counts.";
                }

                return null;
            }

            return "The TotalCounts value must be numeric.";
        }

        internal static string MnFWHMValidation(object value)
        {
            if (value is double asDouble)
            {
                // 0.14 is compared against the 140 eV named in the message; exactly 0.14 passes.
                if (asDouble > 0.14)
                {
                    return "The spectrum resolution limits for importing a spectrum is 140eV.\nPlease collect reference spectra using the 90kcps board and at a low beam current. RENDARIO recommends to set the dead time on gold (Au) to 40%.";
                }

                return null;
            }

            return "The Mn FWHM value must be numeric.";
        }

        internal static string DeadTimeValidation(object value)
        {
            if (value is double asDouble)
            {
                // 40 itself fails, since the dead time must be below 40.
                if (asDouble >= 40)
                {
                    return $@"Please collect the mineral standard at a low beam current so that the dead time is below 40%.";
                }

                return null;
            }

            return "The Dead time value must be numeric.";
        }

        public void SetCustomValidation(Func<object, string> validation)
        {
            // Takes the place of the lookup by descriptor id for this instance.
            customValueValidation = validation;
            isCustomValidationInitialized = true;
        }
    }
}
