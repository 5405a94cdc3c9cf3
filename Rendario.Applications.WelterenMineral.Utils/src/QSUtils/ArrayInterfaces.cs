/*
 * Declares indexable one- and two-dimensional arrays that report their size.
 */
namespace Rendario.Applications.WelterenMineral.Utils.QSUtils
{
    public interface IArray2D<T>
    {
        T this[int x, int y] { get; set; }
        int Width { get; }
        int Height { get; }
    }

    public interface IArray<T>
    {
        T this[int index] { get; set; }
        int Length { get; }
    }
}
