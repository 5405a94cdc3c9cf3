using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Rendario.Applications.Perseus.Plugin.Tomography.Plugin.Imports
{
    /// <summary>
    /// Contains the list of BatchPositionParameters to set in the batch.
    /// </summary>
    [DataContract(Namespace = DataContractConstants.BatchPositionsListNamespace, Name = DataContractConstants.BatchPositionsList)]
    public class BatchPositionsList : IBatchPositionsList, IExtensibleDataObject
    {
        /// <summary>
        /// the Parameter for Batch positions 
        /// </summary>
        [DataMember]
        public List<BatchPositionParameters> BatchPositions { get; set; }


        /// <summary>
        /// provides forward and back copatability if the serialized type contains additional properties
        /// this property acts as a container that allows teh deserializer to retatin existing but unknown 
        /// properties.
        /// </summary>
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData { get; set; }
    }
}
