/*
 * Declares registry reads and writes with the same parameters as the static GetValue and SetValue
 * methods of Microsoft.Win32.Registry.
 */
using Microsoft.Win32;

namespace Rendario.Applications.WelterenMineral.Utils
{
    public interface IRegistry
    {
        object GetValue(string keyName, string valueName, object defaultValue);

        void SetValue(string keyName, string valueName, object value);

        void SetValue(string keyName, string valueName, object value, RegistryValueKind valueKind);
    }
}
