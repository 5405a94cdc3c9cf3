/*
 * Answers whether the point (x, y) is contained by the implementer.
 */
namespace Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions
{
    public interface IHitTest
    {
        bool Contains(float x, float y);
    }
}
