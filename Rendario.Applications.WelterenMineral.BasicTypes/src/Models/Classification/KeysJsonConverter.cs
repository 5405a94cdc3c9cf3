/*
 * Newtonsoft.Json converter for the listed types that writes each object with an extra leading
 * "Keys" array naming its properties. Reading is disabled, so deserialization of these types
 * proceeds without it.
 */
namespace Rendario.Applications.WelterenMineral.BasicTypes.Models.Classification
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    public class KeysJsonConverter : JsonConverter
    {
        private readonly Type[] _types;

        public KeysJsonConverter(params Type[] types)
        {
            _types = types;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // The value is converted with a fresh default serializer rather than the supplied one,
            // and the names are then put first: {"A":1,"B":2} is written as
            // {"Keys":["A","B"],"A":1,"B":2}.
            JToken t = JToken.FromObject(value);

            if (t.Type != JTokenType.Object)
            {
                t.WriteTo(writer);
            }
            else
            {
                JObject o = (JObject)t;
                IList<string> propertyNames = o.Properties().Select(p => p.Name).ToList();

                o.AddFirst(new JProperty("Keys", new JArray(propertyNames)));
                o.WriteTo(writer);
           }
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            throw new NotImplementedException("Unnecessary because CanRead is false. The type will skip the converter.");
        }

        public override bool CanRead => false;

        public override bool CanConvert(Type objectType)
        {
            // Only exact type matches count; types derived from a listed type are not converted.
            return _types.Any(t => t == objectType);
        }
    }
}
