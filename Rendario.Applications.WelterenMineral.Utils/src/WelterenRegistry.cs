using System;
using Microsoft.Win32;

namespace Rendario.Applications.WelterenMineral.Utils
{
    /// <summary>
    /// Base of the application's settings kept in the registry: one key for the current user and one
    /// for all users of the computer.
    /// </summary>
    public abstract class WelterenRegistry
    {
        protected readonly IRegistry _registry;
        protected readonly string user = @"HKEY_CURRENT_USER\Software\Brimerel Scientific\Nanomin";
        protected readonly string allUsers = @"HKEY_LOCAL_MACHINE\Software\Brimerel Scientific\Nanomin";

        protected WelterenRegistry(IRegistry registry)
        {
            _registry = registry;
        }

        /// <summary>
        /// A value stored as a non-zero number or as "true" counts as set; nothing stored counts as not set.
        /// </summary>
        protected bool GetBoolean(string valueName, string keyName)
        {
            var value = _registry.GetValue(keyName, valueName, 0);
            return value is string text ? bool.TryParse(text, out var flag) && flag : Convert.ToInt32(value) != 0;
        }

        /// <summary>
        /// Stored for the current user.
        /// </summary>
        protected void StoreBoolean(string valueName, bool value)
        {
            _registry.SetValue(user, valueName, value ? 1 : 0, RegistryValueKind.DWord);
        }
    }

    /// <summary>
    /// The computer's registry.
    /// </summary>
    public class WindowsRegistry : IRegistry
    {
        public object GetValue(string keyName, string valueName, object defaultValue)
        {
            return Registry.GetValue(keyName, valueName, defaultValue) ?? defaultValue;
        }

        public void SetValue(string keyName, string valueName, object value)
        {
            Registry.SetValue(keyName, valueName, value);
        }

        public void SetValue(string keyName, string valueName, object value, RegistryValueKind valueKind)
        {
            Registry.SetValue(keyName, valueName, value, valueKind);
        }
    }
}
