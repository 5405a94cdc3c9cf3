using System.Runtime.Serialization;

namespace Rendario.Applications.Perseus.Plugin.Tomography.Plugin.Imports
{
    /// <summary>
    /// Contains the batch parameters required to perform a tomography acquisition.
    /// All batch list items are imported through this type.
    /// </summary>
    [DataContract(Namespace = DataContractConstants.BatchPositionsListNamespace, Name = DataContractConstants.BatchPositionParameters)]
    public class BatchPositionParameters : IExtensibleDataObject, IBatchPositionParameters
    {
        /// <summary>
        ///  Name of the batch position
        /// </summary>
        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// Comment/description of the batch position
        /// </summary>
        [DataMember]
        public string Comment { get; set; }

        /// <summary>
        /// Defocus value for conditions and/or autofocus purposes
        /// </summary>
        [DataMember]
        public double Defocus { get; set; }

        /// <summary>
        /// Stage X position for the stage movement
        /// </summary>
        [DataMember]
        public double StagePositionX { get; set; }

        /// <summary>
        /// Stage Y position for the stage movement
        /// </summary>
        [DataMember]
        public double StagePositionY { get; set; }

        /// <summary>
        /// Stage Z position for the stage movement
        /// </summary>
        [DataMember]
        public double StagePositionZ { get; set; }

        /// <summary>
        /// Stage A position for the stage movement
        /// </summary>
        [DataMember]
        public double StagePositionA { get; set; }

        /// <summary>
        /// Amount of work performed on this point.
        /// </summary>
        [DataMember]
        public BatchPositionStatus BatchPositionStatus { get; set; }

        /// <summary>
        /// Operating mode of the tomography acquisition
        /// </summary>
        [DataMember]
        public OperatingMode OperatingMode { get; set; }

        /// <summary>
        /// Tilt Axis Angle in Degrees
        /// </summary>
        [DataMember]
        public double TiltAxisAngleInDegrees { get; set; }

        /// <summary>
        /// Only applicable if operating mode is Tilt.. Describes the exposure template for the tilt series.
        /// Optional of all fields.
        /// </summary>
        [DataMember]
        public TemplateAreaParameters ExposureTemplateAreaParameters { get; set; }

        /// <summary>
        /// Only applicable if operating mode is Tilt. Defines the tracking template for the tilt series.
        /// Optional of all fields.
        /// </summary>
        [DataMember]
        public TemplateAreaParameters TrackingTemplateAreaParameters { get; set; }

        /// <summary>
        /// Only applicable if operating mode is Tilt. Defines the focus template for the tilt series.
        /// Optional of all fields.
        /// </summary>
        [DataMember]
        public TemplateAreaParameters FocusTemplateAreaParameters { get; set; }

        /// <summary>
        /// Only applicable if operating mode is Tilt. Defines the condition (pre- and post-tilt) template for the
        /// tilt series.
        /// Optional of all fields.
        /// </summary>
        [DataMember]
        public TemplateAreaParameters ConditionTemplateAreaParameters { get; set; }

        /// <summary>
        /// LowDose mode: true = on, false = off
        /// </summary>
        [DataMember]
        public bool LowDoseEnabled { get; set; }

        /// <summary>
        /// Consumed by Applications, stored as part of Perseus project.
        /// </summary>
        [DataMember]
        public string OverviewImageName { get; set; }

        /// <summary>
        /// Whether to use the phase plate during tilt acquisition.
        /// </summary>
        [DataMember(Order = 1)]
        public bool UsePhasePlate { get; set; }
        /// <summary>
        /// provides forward and back copatability if the serialized type contains additional properties
        /// this property acts as a container that allows teh deserializer to retatin existing but unknown 
        /// properties.
        /// </summary>
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData { get; set; }
    }
}
