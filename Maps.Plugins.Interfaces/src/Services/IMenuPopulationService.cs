/*
 * Lets plugins add menu entries under a menu name. Each entry is a factory, keyed by plugin Guid,
 * that builds a WPF Menu from a Guid. The same name and Guid pair removes it again.
 */
using System;

namespace Maps.Plugins.Interfaces.Services
{
    public interface IMenuPopulationService
    {
        void RegisterMenuAddon(string menuName, Guid pluginGuid, Func<Guid, System.Windows.Controls.Menu> creationMethod);
        void UnregisterMenuAddon(string menuName, Guid pluginGuid);
    }
}
