/*
 * Declares a font with a switch for automatic sizing.
 */
using System.Drawing;

namespace Rendario.Applications.WelterenMineral.Utils.QSUtils.Controls
{
    public interface IFont
    {
        Font Font { get; set; }
        bool UseAutoFontSize { get; set; }
    }
}
