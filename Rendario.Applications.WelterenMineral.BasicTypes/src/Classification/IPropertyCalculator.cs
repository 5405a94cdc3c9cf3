/*
 * Declares conversions from pixel counts to microns and the calculation of particle and grain
 * properties. The grain calculation takes pixel and greens counts, perimeters, a long-acquisition
 * flag and a weight. It hands back a dense grain perimeter through an out parameter.
 */
using System.Collections.Generic;
using System.Drawing;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.Report.Query.Common;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Classification
{
    public interface IPropertyCalculator
    {
        AreaMicronsSquared CalculateAreaInMicronsSquared(double areaPixelCount);

        LengthMicrons CalculateLengthInMicrons(double linearPixelCount);

        void Calculate(Particle particle, long particlePixelCountIncludingInternalPorosity,
            double particleGreensCount);

        void CalculateGrainData(Particle particle, List<Grain> grains);

        void Calculate(Grain grain, long pixelCount, double greensCount, List<Point[]> perimeters, bool isLongAcquision,
            WeightGrams weight, out Point[] denseGrainPerimeter);
    }
}
