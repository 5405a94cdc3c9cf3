namespace Rendario.Applications.Perseus.Plugin.Tomography.Plugin.Imports
{
    /// <summary>
    /// Constants currently used as Namespace and Name tags for DataContract serialization and deserialization(DOM parsing) of the input data Xml.
    /// </summary>
    public class DataContractConstants
    {
        /// <summary>
        /// Name for the namespace
        /// </summary>
        public const string BatchPositionsListNamespace = "Applications.Tomography.BatchPositionsList.Version.1";

        /// <summary>
        /// Name of the Data contract for batch position parameters 
        /// </summary>
        public const string BatchPositionParameters = "BatchPositionParameters";

        /// <summary>
        /// Name of the Data Contact for Template area parameters 
        /// </summary>
        public const string TemplateAreaParameters = "TemplateAreaParameters";

        /// <summary>
        /// Name of the Data contact for Batch position list 
        /// </summary>
        public const string BatchPositionsList = "BatchPositionsList";
    }
}
