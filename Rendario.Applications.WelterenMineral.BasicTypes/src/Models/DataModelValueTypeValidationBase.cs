/*
 * Wraps property-change and data-error notification around a LazyValidator created in the
 * constructor with RaiseErrorsChanged as its callback. RaisePropertyChanged validates only when
 * the validator reports being in use, while Validate always does; both then call ValidateParent so
 * subclasses can revalidate a related object. Error queries are all answered from the validator's
 * current Result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;
using Rendario.Applications.WelterenMineral.BasicTypes.Validation;
using Rendario.Applications.WelterenMineral.Utils;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    public abstract class DataModelValueTypeValidationBase : INotifyPropertyChanged, INotifyValidationInfo, INotifyDataErrorInfo  // Not [NotifyPropertyChanged] attributed
    {
        private readonly LazyValidator _validator;

        protected DataModelValueTypeValidationBase()
        {
            _validator = new LazyValidator(this, RaiseErrorsChanged);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private EventHandler<DataErrorsChangedEventArgs> _errorsChanged;
        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged
        {
            add
            {
                // Each subscription first calls InitializeValidatorIfNecessary; an object whose
                // ErrorsChanged is never subscribed never takes this path.
                _validator.InitializeValidatorIfNecessary();
                _errorsChanged += value;
            }
            remove
            {
                _errorsChanged -= value;
            }
        }

        protected void RaiseErrorsChanged(string propertyName)
        {
            RaiseErrorsChanged(this, new DataErrorsChangedEventArgs(propertyName));
        }

        protected void RaiseErrorsChanged(object sender, DataErrorsChangedEventArgs eventArgs)
        {
            _errorsChanged?.Invoke(sender, eventArgs);
        }

        IEnumerable INotifyDataErrorInfo.GetErrors(string propertyName)
        {
            // Explicit INotifyDataErrorInfo member, used by consumers such as WPF bindings; it
            // returns error strings, whereas GetErrorsAndWarnings returns ValidationMessage
            // objects.
            return _validator.Result.GetErrorsString(propertyName);
        }

        public virtual IEnumerable<ValidationMessage> GetErrorsAndWarnings()
        {
            return _validator.Result.GetErrorsAndWarnings();
        }

        public IEnumerable<ValidationMessage> GetErrorsAndWarnings(string propertyName)
        {
            return _validator.Result.GetErrorsAndWarnings(propertyName);            
        }

        public IEnumerable<ValidationMessage> GetErrorsAndWarnings<TProperty>(Expression<Func<TProperty>> property)
        {
            // Takes the member name from a lambda, e.g. () => Name gives "Name".
            return GetErrorsAndWarnings(property.GetMemberInfo().Name);
        }

        public virtual bool HasErrors
        {
            get
            {
                return _validator.Result.HasErrors;
            }
        }

        protected void RaisePropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            // Validation runs before PropertyChanged is raised, so handlers that read HasErrors or
            // GetErrors see the result for the new value.
            _validator.ValidateIfInUse();

            if (_validator.InUse)
            {
                ValidateParent();
            }            

            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName)); 
        }

        public void Validate()
        {
            _validator.ValidateAlways();
            ValidateParent();
        }

        /// <summary>
        /// Empty hook; subclasses override it to revalidate an owning object, as
        /// MineralReferenceSpectrum does for its Mineral.
        /// </summary>
        public virtual void ValidateParent()
        {

        }
    }
}
