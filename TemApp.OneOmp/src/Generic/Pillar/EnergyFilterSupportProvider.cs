using Rendario.Applications.Common.Omp.Interface;

namespace TemApp.OneOmp.Generic.Pillar
{
    /// <summary>
    /// The energy filter properties this platform supports: every property the filter enumeration names.
    /// </summary>
    public sealed class EnergyFilterSupportProvider : IEnergyFilterSupportProvider
    {
        public bool IsPropertySupported(IEnergyFilter energyFilter, EnergyFilterProperty property)
        {
            return System.Enum.IsDefined(typeof(EnergyFilterProperty), property);
        }
    }
}
