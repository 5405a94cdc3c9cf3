/*
 * Two workflow kinds fixed to the values 0 and 1, each with a Description label.
 */
using System;
using System.ComponentModel;

namespace Core.Shared.DMPProxies.Models
{
    public enum WorkflowType
    {
        [Description("Free")]
        Free = 0,
        [Description("Single particle analysis")]
        SingleParticleAnalysis = 1,
    }
}
