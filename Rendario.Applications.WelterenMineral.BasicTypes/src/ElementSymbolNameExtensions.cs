/*
 * Adds an extension that turns a QSElement into an ElementSymbol through the constructor that
 * reads its Symbol.
 */
using Rendario.Applications.WelterenMineral.Utils.QSUtils;

namespace Rendario.Applications.WelterenMineral.BasicTypes
{
    public static class ElementSymbolNameExtensions
    {
        public static ElementSymbol SymbolTypeSafe(this QSElement element)
        {
            return new ElementSymbol(element);
        }
    }
}
