/*
 * Reports the current fractionation settings, tells whether a fractionation type is supported, and
 * builds settings from an IFractionationType input.
 */
using Rendario.Applications.Common.Omp.Interface;

namespace TemApp.OneOmp.Interfaces.CameraCapabilities
{
    public interface ICapDoseFractionationFactory
    {
        ICapFractionationSettings FractionationSettings { get; }

        bool SupportsFractionationType(FractionationType type);
        ICapFractionationSettings CreateFractionationSettings(IFractionationType input);
    }
}
