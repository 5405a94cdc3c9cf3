/*
 * Declares a three-state used flag, with an intermediate state between not used and used.
 */
using System.Windows.Forms;

namespace Rendario.Applications.WelterenMineral.Utils.QSUtils.Controls
{
    public enum ItemUsed
    {
        NotUsed,
        Used,
        Intermediate
    }
    public interface IAlreadyUsed
    {
        ItemUsed AlreadyUsed { get; set; }
    }
}
