// Stands in for the dongle licensing library (Rendario.Licensing.TEM): no dongle is present here, so every log-in
// is refused and no feature is valid.
namespace Rendario.Licensing.TEM
{
    public enum FeatureListTEM
    {
        Feature_Applications_Service_mode,
    }

    public sealed class LicensedFeatureNet
    {
        public LicensedFeatureNet(FeatureListTEM feature) { Feature = feature; }

        public FeatureListTEM Feature { get; }

        /// <summary>Always refused: there is no dongle.</summary>
        public bool LogIn() => false;

        public bool IsFeatureValid() => false;

        public void LogOut() { }
    }
}
