/*
 * Accumulator for one mineral's volume figures: proportion sum, spectrum count, pixel count, area
 * and weight. Values are built one spectrum at a time and summed with Add.
 */
namespace Rendario.Applications.WelterenMineral.BasicTypes.Models.Classification
{
    public class VolumeWeight
    {
        /// <summary>
        /// Chains to the four-argument constructor, which sets the spectrum count to 1, and then
        /// resets it to 0. The result is an empty total to Add into.
        /// </summary>
        public VolumeWeight() :this(0, 0, 0, 0)
        {
            //Substitute as TileAggregateNumberOfSpectra
            AggregateNumberOfSpectra = 0;
        }

        public VolumeWeight(double proportionOfMineralInSpectrum, double pixelCount, double areaMicronsSquared, double weight)
        {
            AggregateProportionOfMineralInSpectra = proportionOfMineralInSpectrum; // This is the 'Confidence' in Volume Iteration Mode
            AggregateNumberOfSpectra = 1; //Substitute as TileAggregateNumberOfSpectra
            PixelCount = pixelCount;
            AreaMicronsSquare = areaMicronsSquared;
            Weight = weight;   
        }

        public double AggregateProportionOfMineralInSpectra { get; private set; }

        public long AggregateNumberOfSpectra { get; private set; }

        public double PixelCount { get; private set; }

        public double AreaMicronsSquare { get; private set; }

        public double Weight { get; private set; }

        /// <summary>
        /// Adds each field of other in place. Starting from the empty total and adding two
        /// single-spectrum values gives a spectrum count of 2, with the other fields being the sums
        /// of both inputs.
        /// </summary>
        public void Add(VolumeWeight other)
        {
            this.AggregateProportionOfMineralInSpectra += other.AggregateProportionOfMineralInSpectra;
            this.AggregateNumberOfSpectra += other.AggregateNumberOfSpectra;
            this.PixelCount += other.PixelCount;
            this.AreaMicronsSquare += other.AreaMicronsSquare;
            this.Weight = Weight += other.Weight;
        }
    }
}
