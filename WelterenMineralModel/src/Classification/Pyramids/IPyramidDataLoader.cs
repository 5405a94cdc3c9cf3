/*
 * Contract for reading pixel classification data one page at a time, and the count rate range,
 * from a results database.
 */
using Rendario.Applications.WelterenMineral.BasicTypes.Models.Classification;
using Rendario.Applications.WelterenMineral.Database;

namespace WelterenMineralModel.Classification.Pyramids
{
    public interface IPyramidDataLoader
    {
        /// <summary>
        /// Returns one page, chosen by pageSize and pageNumber, so large tables can be read in
        /// pieces.
        /// </summary>
        PixelClassification[] LoadPixelClassificationData(IXRayDbContext context, int pageSize, int pageNumber);
        (double min, double max) GetCountRateMinMax(IXRayDbContext context);
    }
}
