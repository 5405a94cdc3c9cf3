/*
 * Gives plain, non-validating models a sequential Guid key mapped as the Id column, and a basic
 * PropertyChanged implementation that subclasses call from their setters.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Threading;
using Rendario.Applications.WelterenMineral.Utils.Databases;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    public abstract class DataModelBase : INotifyPropertyChanged
    {
        private Guid _guid;

        [Key]
        [Column("Id")]
        [Obsolete]
        public Guid Guid
        {
            get
            {
                return _guid;
            }
            set
            {
                if (_guid.Equals(value))
                {
                    return;
                }

                _guid = value;
                OnPropertyChanged("Guid");
            }
        }

        protected DataModelBase()
        {
            // Each new instance gets its key here, before any handler can be attached, so this
            // assignment notifies nobody.
            Guid = DatabaseGuidFactory.NextSequentialGuid();
        }

        /// <summary>
        /// Keeps the subscriber list out of binary serialization.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the <see cref="PropertyChanged" /> event.
        /// </summary>
        /// <param name="propertyName">Name of the property that has changed.</param>
        public virtual void OnPropertyChanged(string propertyName)
        {
            // CompareExchange with null and null reads the delegate atomically without changing
            // it, so the handler invoked below is a snapshot that a concurrent unsubscribe cannot
            // clear between the check and the call.
            var handler = Interlocked.CompareExchange(ref PropertyChanged, null, null);
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
