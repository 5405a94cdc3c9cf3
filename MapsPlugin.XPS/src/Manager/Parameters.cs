namespace MapsPlugin.XPS.Manager
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// A spectrum or profile image of a measurement; the path is relative to the project folder.
    /// </summary>
    [DataContract]
    public class XpsImageReference
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string ImagePathInProject { get; set; }
    }

    /// <summary>
    /// An XPS point measurement attached to its annotation layer.
    /// </summary>
    [DataContract]
    public class XpsDataParameters : XpsParameters
    {
        [DataMember]
        public List<XpsImageReference> Spectra { get; set; } = new List<XpsImageReference>();

        [DataMember]
        public string PeaksPathInProject { get; set; }
    }

    /// <summary>
    /// An XPS line scan attached to its annotation layer.
    /// </summary>
    [DataContract]
    public class LineScanParameters : XpsDataParameters
    {
        [DataMember]
        public List<XpsImageReference> Profiles { get; set; } = new List<XpsImageReference>();
    }

    /// <summary>
    /// An XPS snap map attached to its image layer.
    /// </summary>
    [DataContract]
    public class SnapMapParameters : XpsParameters
    {
    }

    /// <summary>
    /// What every XPS measurement's parameters hold.
    /// </summary>
    [DataContract]
    public abstract class XpsParameters
    {
        [DataMember]
        public string Technique { get; set; }

        [DataMember]
        public string VgpPathInProject { get; set; }
    }
}
