/*
 * Holds three string values, Min, Middle and Max, as a plain DataModelBase model with a sequential
 * Guid key and change notification but no validation.
 */
using System;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    public class Heatmap : DataModelBase
    {
        private string _min;
        private string _middle;
        private string _max;

        public string Min
        {
            get { return _min; }
            set
            {
                // Ordinal comparison, so only an exact text change raises PropertyChanged; setting
                // the same string again, or null over null, is ignored.
                if (string.Equals(_min, value, StringComparison.Ordinal))
                {
                    return;
                }
                _min = value;
                OnPropertyChanged("Min");
            }
        }

        public string Middle
        {
            get { return _middle; }
            set
            {
                if (string.Equals(_middle, value, StringComparison.Ordinal))
                {
                    return;
                }
                _middle = value;
                OnPropertyChanged("Middle");
            }
        }

        public string Max
        {
            get { return _max; }
            set
            {
                if (string.Equals(_max, value, StringComparison.Ordinal))
                {
                    return;
                }
                _max = value;
                OnPropertyChanged("Max");
            }
        }
    }
}
