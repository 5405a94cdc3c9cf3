/*
 * Lists the tab drawing styles, from none to several named looks.
 */
namespace System.Windows.Forms
{
    public enum TabStyle
    {
        None,
        Default,
        VisualStudio,
        Rounded,
        Angled,
        Chrome,
        IE8,
        VS2010,
    }
}
