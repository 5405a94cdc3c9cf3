/*
 * Delays building an ObjectValidator for one object until validation results are wanted.
 * ValidateAlways, Result and InitializeValidatorIfNecessary create it on demand, while
 * ValidateIfInUse does nothing until one of them has run. Creation and validation share a single
 * lock.
 */
using System;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Validation
{
    public class LazyValidator
    {
        private readonly object _lock = new object();
        private readonly object _objectToValidate;
        private readonly Action<string> _raiseErrorsChanged;
        private ObjectValidator _validator;

        public LazyValidator(object objectToValidate, Action<string> raiseErrorsChanged)
        {
            _objectToValidate = objectToValidate;
            _raiseErrorsChanged = raiseErrorsChanged;
        }

        public void ValidateAlways()
        {
            lock (_lock)
            {
                // Creating the validator here does not validate; the Validate call below runs for
                // both a new and an existing validator.
                if (_validator == null)
                {
                    _validator = new ObjectValidator(_raiseErrorsChanged);
                }

                _validator.Validate(_objectToValidate);
            }
        }

        /// <summary>
        /// Reads the field without the lock and only reports whether a validator has been created
        /// yet.
        /// </summary>
        public bool InUse
        {
            get { return _validator != null; }
        }

        public void ValidateIfInUse()
        {
            lock (_lock)
            {
                if (_validator != null)
                {
                    _validator.Validate(_objectToValidate);
                }
            }
        }

        public ObjectValidator Result
        {
            get
            {
                // Monitor locks are reentrant, so calling InitializeValidatorIfNecessary, which
                // takes the same lock, does not deadlock here.
                lock (_lock)
                {
                    InitializeValidatorIfNecessary();
                    return _validator;
                }
            }
        }

        public void InitializeValidatorIfNecessary()
        {
            lock (_lock)
            {
                if (_validator == null)
                {
                    _validator = new ObjectValidator(_raiseErrorsChanged);
                    _validator.Validate(_objectToValidate);
                }
            }
        }
    }
}
