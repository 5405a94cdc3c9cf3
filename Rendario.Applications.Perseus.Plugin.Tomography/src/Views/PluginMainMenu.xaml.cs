using System.Windows.Controls;

namespace Rendario.Applications.Perseus.Plugin.Tomography.Plugin.Views
{
    /// <summary>
    /// Main menu of the plugin 
    /// </summary>
    public partial class PluginMainMenu : Menu
    {
        /// <summary>
        /// InitializeComponent loads the XAML, which binds the menu items to the command properties
        /// of the DataContext set by the plugin.
        /// </summary>
        public PluginMainMenu()
        {
            this.InitializeComponent();
        }
    }
}
