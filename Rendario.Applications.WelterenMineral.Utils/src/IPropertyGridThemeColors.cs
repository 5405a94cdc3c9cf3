/*
 * Declares the eight colours a theme supplies for a WinForms PropertyGrid: background, help pane,
 * lines, selection and grid view.
 */
using System.Drawing;

namespace Rendario.Applications.WelterenMineral.Utils
{
    public interface IPropertyGridThemeColors
    {
        Color PropertyGridBackColor { get; }

        Color PropertyGridCategorySplitterColor { get; }

        Color PropertyGridHelpBackColor { get; }

        Color PropertyGridHelpBorderColor { get; }

        Color PropertyGridLineColor { get; }

        Color PropertyGridSelectedItemWithFocusBackColor { get; }

        Color PropertyGridViewBackColor { get; }

        Color PropertyGridViewBorderColor { get; }
    }
}
