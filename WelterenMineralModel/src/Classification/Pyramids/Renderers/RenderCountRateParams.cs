/*
 * Count-rate rendering parameters: the base bundle plus the histogram that receives scaled count
 * rates and the min and max used for scaling.
 */
using System.Drawing;
using System.Threading;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.Models.Classification;

namespace WelterenMineralModel.Classification.Pyramids.Renderers
{
    public class RenderCountRateParams : BasicPyramidParams {
        public Histogram CountRateHistogram { get;}

        /// <summary>
        /// Settable because the renderer raises the max by one when it equals the min.
        /// </summary>
        public double CountRateMin { get; set; }

        public double CountRateMax { get; set; }

        public RenderCountRateParams(
            PixelClassification[] classifiedPixelPage, Size imageSize, IRenderSink sink,
            double countRateMin, double countRateMax, Histogram countRateHistogram, CancellationToken token
        ) : base(classifiedPixelPage, imageSize, sink, token) {
            CountRateHistogram = countRateHistogram;
            CountRateMin = countRateMin;
            CountRateMax = countRateMax;
        }
    }
}
