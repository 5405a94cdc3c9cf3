namespace Rendario.Applications.WelterenMineral.BasicTypes.Models.Validation
{
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.Linq;
    using Utils;

    public class LongAcquisitionValidation : ValidationAttribute
    {
        protected override ValidationResult IsValid(object value, ValidationContext validationContext)
        {
            // Only RuleSet instances are supported. Any other object throws instead of returning a
            // validation failure.
            var ruleset = validationContext.ObjectInstance as RuleSet;
            if (ruleset == null)
            {
                throw new System.ArgumentException(string.Format("{0} can only validate on object type RuleSet", nameof(LongAcquisitionValidation)));
            }

            // only if long acquisition is enabled will we perform this validation
            if (ruleset.LongAcquisition)
            {
                // A minimum of exactly 0 passes this check, even though the message asks for a
                // value greater than 0.
                if (ruleset.LongAcquisitionMinimumPhotons < 0)
                {
                    // return our own aggregate validation result to give the user access to
                    // the individual validation messages instead of just the error message
                    // that ValidationResult simply provides.
                    return new AggregateValidationResult(new List<ValidationMessage>()
                                                         {
                                                             new ValidationMessage(MessageType.Error, validationContext.ObjectInstance, validationContext.MemberName, $"Long acquisition minimum x-ray count for mineral {ruleset.Mineral.Name} must be > 0") 
                                                         });
                }
            }
            // When long acquisition is off, the minimum photon count is not checked at all.
            return ValidationResult.Success;
        }
    }


    /// <summary>
    /// A ValidationResult object that has a collection of <see cref="ValidationMessage" />.
    /// <para>
    /// Results in a simpler error messages and ability to display the error messages
    /// and message type (e.g. Error, Warning).
    /// </para>
    /// </summary>
    public class AggregateValidationResult : ValidationResult
    {
        public AggregateValidationResult(IEnumerable<ValidationMessage> validationMessages)
            : base("If this field is empty, the validation system discard this object", validationMessages.Select(vm => vm.PropertyName).ToList())
        {
            this.ValidationMessages = validationMessages;
        }

        public IEnumerable<ValidationMessage> ValidationMessages { get; set; }
    }
}
