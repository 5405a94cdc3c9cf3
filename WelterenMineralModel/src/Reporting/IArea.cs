using System.Drawing;

namespace WelterenMineralModel.Reporting
{
    /// <summary>
    /// Provides the visible mapping between an ImageArea (usually the Processed Fragment SVG image) and the equivalent ScreenArea where the SVG measurement is superimposed.
    /// </summary>
    public interface IArea
    {
        /// <summary>
        /// Bounds in Image pixels of the visible portion of the Processed Fragment SVG image.
        /// </summary>
        Rectangle ImageArea { get; set; }

        /// <summary>
        /// The corresponding coordinates in Screen pixels where this area is superimposed on the Measured Processed Fragment SVG image.
        /// </summary>
        Rectangle ScreenArea { get; set; }
    }
}
