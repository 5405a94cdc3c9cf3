using Rendario.Applications.Common.Logging;

namespace Rendario.Applications.Common.Omp.Offline
{
    /// <summary>
    /// Base of the instrument-layer parts that run without a microscope; they log under one
    /// originator.
    /// </summary>
    public class OmpBaseOffline
    {
        protected static readonly LogMessage Log = new LogMessage("TemAppCommon.OmpOffline", typeof(OmpBaseOffline));
    }
}
