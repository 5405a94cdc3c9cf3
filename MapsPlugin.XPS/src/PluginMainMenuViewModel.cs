/*
 * Main-menu variant that adds nothing to MenuViewModel beyond passing the service locator to it.
 */
namespace MapsPlugin.XPS.ViewModels
{
    using Maps.Plugins.Interfaces;

    public class PluginMainMenuViewModel : MenuViewModel
    {
        public PluginMainMenuViewModel(IServiceLocator serviceFactory) : base(serviceFactory)
        {
        }
    }
}
