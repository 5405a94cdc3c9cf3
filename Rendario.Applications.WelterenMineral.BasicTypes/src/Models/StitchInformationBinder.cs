using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    /// <summary>
    /// Binds the type names stored in stitch information only to types of this assembly, so stored
    /// data cannot instantiate other types when it is read.
    /// </summary>
    public sealed class StitchInformationBinder : DefaultSerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            Type type = base.BindToType(assemblyName, typeName);
            if (type.Assembly != typeof(StitchInformation).Assembly)
                throw new JsonSerializationException("Type is not permitted in stitch information: " + typeName);
            return type;
        }
    }
}
