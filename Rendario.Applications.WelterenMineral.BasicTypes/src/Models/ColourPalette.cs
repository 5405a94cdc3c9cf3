/*
 * A generic palette that maps keys of type T to colour strings, plus separate strings for
 * unclassified and unmeasured entries. It derives from DataModelBase, so it gets a sequential Guid
 * key and plain change notification but no validation.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using MoreLinq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Rendario.Applications.WelterenMineral.BasicTypes.Models.Validation;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Utils.Databases;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    public class ColourPalette<T> : DataModelBase
    {
        private Dictionary<T, string> _palette;
        private string _unclassifiedColour;
        private string _unmeasuredColour;

        public Dictionary<T, string> Palette
        {
            get
            {
                return _palette;
            }
            set
            {
                // Dictionary does not override Equals, so this is a reference check: only
                // assigning another dictionary instance raises Palette, and adding or changing
                // entries in the current one raises nothing.
                if (Equals(_palette, value))
                {
                    return;
                }
                _palette = value;
                OnPropertyChanged("Palette");
            }
        }

        public string UnclassifiedColour
        {
            get
            {
                return _unclassifiedColour;
            }
            set
            {
                // Ordinal comparison, so a change in letter case alone, e.g. #ff0000 to #FF0000,
                // still counts as a change.
                if (string.Equals(_unclassifiedColour, value, StringComparison.Ordinal))
                {
                    return;
                }
                _unclassifiedColour = value;
                OnPropertyChanged("UnclassifiedColour");
            }
        }

        public string UnmeasuredColour
        {
            get
            {
                return _unmeasuredColour;
            }
            set
            {
                if (string.Equals(_unmeasuredColour, value, StringComparison.Ordinal))
                {
                    return;
                }
                _unmeasuredColour = value;
                OnPropertyChanged("UnmeasuredColour");
            }
        }
    }
}
