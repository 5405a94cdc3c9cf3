using System.Runtime.Serialization;

namespace Rendario.Applications.Perseus.Plugin.Tomography.Plugin.Imports
{
    /// <summary>
    /// When it comes to tilt positions, we may want to ignore a template selection on a per-template basis to accommodate
    /// the case where a zeroth tilt shows that there is not enough tissue to track.
    /// </summary>
    [DataContract(Namespace = DataContractConstants.BatchPositionsListNamespace, Name = DataContractConstants.TemplateAreaParameters)]
    public class TemplateAreaParameters : IExtensibleDataObject
    {
        /// <summary>
        /// Position X per template type
        /// </summary>
        [DataMember]
        public double? PositionX { get; set; }

        /// <summary>
        /// Position Y per template type
        /// </summary>
        [DataMember]
        public double? PositionY { get; set; }

        /// <summary>
        /// Exposure, Tracking, Focus or Condition
        /// </summary>
        [DataMember]
        public TemplateAreaTypeCommon TemplateAreaType { get; set; }

        /// <summary>
        /// provides forward and back copatability if the serialized type contains additional properties
        /// this property acts as a container that allows teh deserializer to retatin existing but unknown 
        /// properties.
        /// </summary>
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData { get; set; }
    }
}
