/*
 * Declares a switch for showing all element details.
 */
using System.Windows.Forms;

namespace Rendario.Applications.WelterenMineral.Utils.QSUtils.Controls
{
    public interface IElementDetails
    {
        bool ShowAllElementDetails { get; set; }
    }
}
