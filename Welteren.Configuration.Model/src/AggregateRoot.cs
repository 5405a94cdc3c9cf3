/*
 * Keeps a Guid-keyed value that the database stores only as a JSON string in SerializedValue;
 * Value itself is not mapped.
 */
namespace Welteren.Configuration.Model
{
    using System;
    using System.ComponentModel.DataAnnotations.Schema;

    using Newtonsoft.Json;

    public class AggregateRoot<T>
    {
        /// <summary>
        /// Auto writes type names where a runtime type differs from the declared one, such as
        /// constraint subclasses in a TernaryConstraint collection; Objects writes shared instances
        /// once and refers back to them.
        /// </summary>
        private readonly JsonSerializerSettings _serializerSettings = new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.Auto,
                PreserveReferencesHandling = PreserveReferencesHandling.Objects,
                Formatting = Formatting.Indented
            };

        public AggregateRoot(Guid id, T value)
        {
            Id = id;
            Value = value;
        }

        protected AggregateRoot()
        {
        }

        public virtual Guid Id { get; set; }

        [NotMapped]
        public T Value { get; set; }

        /// <summary>
        /// The value is serialized on each read, so saving captures the latest Value; setting this
        /// property replaces Value with a newly deserialized object.
        /// </summary>
        public string SerializedValue
        {
            get { return JsonConvert.SerializeObject(Value, _serializerSettings); }
            set { Value = JsonConvert.DeserializeObject<T>(value, _serializerSettings); }
        }
    }
}
