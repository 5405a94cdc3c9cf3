using System.Drawing;
using Rendario.Applications.WelterenMineral.BasicTypes;

namespace Rendario.Applications.WelterenMineral.Utils
{
    /// <summary>
    /// A heat map given by its table of 256 colours, one per intensity.
    /// </summary>
    public class HeatMapGeneral : IHeatMap
    {
        public HeatMapGeneral(bool isGrayScale)
        {
            _isGrayScale = isGrayScale;
            Name = string.Empty;
        }

        private readonly bool _isGrayScale;

        public Color[] ColourLookup { get; } = new Color[256];

        public string Name { get; protected set; }

        public virtual bool IsGrayScale => _isGrayScale;

        public Color GetColour(byte intensity) => ColourLookup[intensity];
    }
}
