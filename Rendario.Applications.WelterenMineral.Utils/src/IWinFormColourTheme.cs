/*
 * Declares the colours, font, button style and tool-strip renderer a WinForms theme supplies to
 * forms, tabs, charts, group boxes and grids.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Rendario.Applications.WelterenMineral.Utils
{
    public interface IWinFormColourTheme
    {
        #region SmoothDrawColourTheme
        Color ThemeBackgroundColour { get; }
        Color ThemeForegroundColour { get; }
        Color ThemeWarningColour { get; }
        Color ThemeFormBackgroundColour { get; }
        /// <summary>
        /// Property grids take their colours from a separate IPropertyGridThemeColors object.
        /// </summary>
        IPropertyGridThemeColors PropertyGridThemeColours { get; }
        Color ThemeInactiveColour { get; }
        Font ThemeDefaultFont { get; }
        Color MenuBackgroundColour { get; }
        Color InactiveTabColour { get; }
        Color ActiveTabColour { get; }
        Color ThemeDefaultCloseTabColour { get; }
        Color ThemeDefaultCloseTabColourActive { get; }
        ToolStripProfessionalRenderer ToolstripRenderer { get; }
        Color ThemeChartBackgroundColour { get; }
        #endregion

        #region Other things of control
        Color GroupBoxBoundaryColour { get; }

        Color ThemeButtonHighlightColour { get; }

        Color ThemeButtonBackgroundColour { get; }

        FlatStyle ThemeButtonStyle { get; }

        Color ThemeGridHeaderBackgroundColour { get; }
        #endregion

        /// <summary>
        /// Applies the theme to a tool-strip item and all items below it.
        /// </summary>
        void RecolourToolStripAndAllChildren(ToolStripItem toolstripItem);
    }
}
