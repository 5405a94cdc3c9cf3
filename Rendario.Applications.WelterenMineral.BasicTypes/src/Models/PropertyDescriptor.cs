/*
 * Describes one named property: its unit, data type, parent type, flags, default value and an
 * optional numeric range. Every setter returns early when the new value equals the stored one, so
 * change notifications fire only on real changes. Name carries two checks for the validation
 * framework: Required rejects a missing value, and NameValidation tests the text against
 * NameRegexValidation. Id is not stored; each read wraps the current instance in a new
 * PropertyDescriptorId.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    [DebuggerDisplay("Name = {Name}")]
    [Table("PropertyDescriptor")]
    public class PropertyDescriptor : DataModelValidationBase, PropertyDescriptorId.IIdSource
    {
        /// <summary>
        /// The first and last characters must be a letter or digit (\W and _ are excluded); between
        /// them any mix of word characters and whitespace is allowed. "Grain size" and "A" match,
        /// "a_b" matches because \w includes underscore, and " Grain", "Grain_" and "" fail.
        /// </summary>
        public const string NameRegexValidation = "^[^\\W_]((\\s|\\w)*[^\\W_])?$";
        public const string NameErrorMessage = "The property name is in an incorrect format.";

        /// <summary>
        /// The instance passes itself as the IIdSource, so each read builds a new
        /// PropertyDescriptorId over the live object rather than a stored copy.
        /// </summary>
        public PropertyDescriptorId Id
        {
            get { return new PropertyDescriptorId(this); }
        }

        [CustomValidation(typeof(PropertyDescriptor), "NameValidation")]
        [Required(ErrorMessage = "Name is required")]
        public string Name
        {
            get { return _name; }
            set
            {
                // string.Equals is ordinal here, so a change in letter case counts as a change,
                // and null to null does not.
                if (string.Equals(_name, value)) { return; }
                _name = value;
                RaisePropertyChanged("Name");
            }
        }
        private string _name;

        public string Unit
        {
            get { return _unitName; }
            set
            {
                if (string.Equals(_unitName, value)) { return; }
                _unitName = value;
                RaisePropertyChanged("Unit");
            }
        }
        private string _unitName;

        public TypeEnum DataType
        {
            get { return _colType; }
            set
            {
                if (_colType == value) { return; }
                _colType = value;
                RaisePropertyChanged("DataType");
            }
        }
        private TypeEnum _colType;

        public bool IsCustom
        {
            get { return _isCustom; }
            set
            {
                if (_isCustom == value) { return; }
                _isCustom = value;
                RaisePropertyChanged("IsCustom");
            }
        }
        private bool _isCustom;

        public ParentTypeEnum ParentType
        {
            get { return _parentType; }
            set
            {
                if (_parentType == value) { return; }
                _parentType = value;
                RaisePropertyChanged("ParentType");
            }
        }
        private ParentTypeEnum _parentType;

        public bool IsOptional
        {
            get { return _isOptional; }
            set
            {
                if (_isOptional == value) { return; }
                _isOptional = value;
                RaisePropertyChanged("IsOptional");
            }
        }
        private bool _isOptional;

        public bool IsMetadata
        {
            get { return _isMetadata; }
            set
            {
                if (_isMetadata == value) { return; }
                _isMetadata = value;
                RaisePropertyChanged("IsMetadata");
            }
        }
        private bool _isMetadata;

        public string DefaultValue
        {
            get { return _defaultValue; }
            set
            {
                if (string.Equals(_defaultValue, value)) { return; }
                _defaultValue = value;
                RaisePropertyChanged("DefaultValue");
            }
        }
        private string _defaultValue;

        public double? MinRange
        {
            get { return _rangeMin; }
            set
            {
                // Nullable.Equals treats two nulls as equal and null against a number as
                // different, so clearing a range raises one notification.
                if (Nullable.Equals(_rangeMin, value)) { return; }
                _rangeMin = value;
                RaisePropertyChanged("MinRange");
            }
        }
        private double? _rangeMin;

        public double? MaxRange
        {
            get { return _rangeMax; }
            set
            {
                if (Nullable.Equals(_rangeMax, value)) { return; }
                _rangeMax = value;
                RaisePropertyChanged("MaxRange");
            }
        }
        private double? _rangeMax;


        /// <summary>
        /// Must stay public static with this (string, ValidationContext) signature so
        /// CustomValidation on Name can find it by name. Regex.IsMatch throws for a null input.
        /// </summary>
        public static ValidationResult NameValidation(string name, ValidationContext context)
        {
            if (Regex.IsMatch(name, NameRegexValidation, RegexOptions.IgnoreCase))
                return ValidationResult.Success;
            else
                return new ValidationResult(NameErrorMessage.Replace("\\n", Environment.NewLine), new[] { context.MemberName });
        }
    }
}
