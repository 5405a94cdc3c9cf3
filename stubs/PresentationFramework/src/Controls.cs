// Stand-in for WPF's PresentationFramework (System.Windows.Controls.Menu), only so that code naming the type in a
// signature (IMenuPopulationService.RegisterMenuAddon's Func<Guid, Menu>) loads and runs under Mono. It draws
// nothing; no WPF view (the plug-ins' XAML menus) can be built with it.
using System.Reflection;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.Windows.Controls
{
    public class Menu
    {
        public object DataContext { get; set; }
    }
}
