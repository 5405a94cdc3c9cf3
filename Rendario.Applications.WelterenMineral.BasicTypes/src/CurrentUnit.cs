/*
 * Lists two unit choices for a current value.
 */
namespace Rendario.Applications.WelterenMineral.BasicTypes
{
    public enum CurrentUnit
    {
        NA,
        MinusNA
    }
}
