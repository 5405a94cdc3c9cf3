/*
 * Declares a WinForms control that exposes a settable colour theme.
 */
using System.Windows.Forms;

namespace Rendario.Applications.WelterenMineral.Utils.ColourTheme
{
    public interface IColourisedWinformControl
    {
        IWinFormColourTheme ColourTheme { get; set; }
    }
}
