/*
 * Switches a feature flag on and checks whether a given feature flag is set.
 */
namespace Maps.Plugins.Interfaces.Services
{
    public interface IFeatureFlagsService
    {
        void SetFeature(FeatureFlag feature);
        bool IsFeatureSet(FeatureFlag feature);
    }
}
