/*
 * Adds the same sequential Guid key as DataModelBase to models that need validation, with its
 * change routed through RaisePropertyChanged of the validation base.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq.Expressions;
using Rendario.Applications.WelterenMineral.BasicTypes.Validation;
using Rendario.Applications.WelterenMineral.Utils.Databases;
using Rendario.Applications.WelterenMineral.Utils;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    //Not [NotifyPropertyChanged], but there is a need for explicitly raising phony property changed

    public abstract class DataModelValidationBase : DataModelValueTypeValidationBase
    {
        private Guid _guid;

        [Key]
        [Column("Id")]
        [Obsolete]
        public Guid Guid
        {
            get { return _guid; }
            set
            {
                if (_guid.Equals(value))
                {
                    return;
                }
                _guid = value;
                RaisePropertyChanged("Guid");
            }
        }

        protected DataModelValidationBase()
        {
            // The base constructor has already created the validator by now, so this assignment
            // can go through RaisePropertyChanged; it runs for every subclass, parameterless
            // constructors included.
            Guid = DatabaseGuidFactory.NextSequentialGuid();
        }
    }
}
