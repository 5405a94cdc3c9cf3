namespace Maps.Plugins.Interfaces.Logging
{
    /// <summary>
    /// Interface that should be implemented by classes with prototypes used for the Logging Mode as Application State Sequences where all steps are layer dependend.
    /// </summary>
    public interface ILayerDependant
    {
        /// <summary>
        /// This will be called by the AutomaticProcessControl prior to calling the PrototypeSupervisor so that ILayerDependent State Sequences could determine what layer the 
        /// are working on.
        /// </summary>
        /// <returns>Name of the layer to be ran on.</returns>
        string GetCurrentLayerName();
    }
}
