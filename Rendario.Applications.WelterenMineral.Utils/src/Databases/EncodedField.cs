/*
 * Holds a value whose stored form is a JSON string, reading it through one delegate and writing it
 * through another, with the decoded value cached under a lock. EncodedPointArray fixes the type to
 * a point array and converts to it implicitly.
 */
using System;
using System.Drawing;
using Newtonsoft.Json;

namespace Rendario.Applications.WelterenMineral.Utils.Databases
{
    public class EncodedField<T>
    {
        private readonly Func<string> _rawData;
        private readonly Action<string> _setRawData;
        private readonly object _lockObject;

        private T _value;

        public EncodedField(Func<string> rawData, Action<string> setRawData)
        {
            _rawData = rawData;
            _setRawData = setRawData;
            _lockObject = new object();
        }

        public T GetValue()
        {
            // Double-checked: the outer test skips the lock once a value is cached. Raw data that
            // is null or empty yields default; for reference types that is null, so the source is
            // read again on the next call.
            if (_value == null)
            {
                lock (_lockObject)
                {
                    if (_value == null)
                    {
                        string data = _rawData();
                        _value = (!string.IsNullOrEmpty(data)) ? JsonConvert.DeserializeObject<T>(data, SerializerSettings) : default(T);
                    }
                }
            }

            return _value;
        }

        public void SetValue(T value)
        {
            lock (_lockObject)
            {
                _value = value;
                // The cache and the stored string change together under the lock; a null value
                // writes null rather than JSON.
                _setRawData(value != null ? JsonConvert.SerializeObject(value, Formatting.Indented) : null);
            }
        }

        private static readonly JsonSerializerSettings SerializerSettings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.None,
            Formatting = Formatting.Indented
        };
    }
    
    public class EncodedPointArray : EncodedField<Point[]>
    {
        public EncodedPointArray(Func<string> rawData, Action<string> setRawData)
            : base(rawData, setRawData)
        {
        }

        public static implicit operator Point[](EncodedPointArray field)
        {
            return field.GetValue();
        }
    }
}
