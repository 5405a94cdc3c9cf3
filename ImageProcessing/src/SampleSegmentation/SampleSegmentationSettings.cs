namespace ImageProcessing.SampleSegmentation
{
    /// <summary>
    /// The settings a sample is segmented into particles with.
    /// </summary>
    public class SampleSegmentationSettings
    {
        public ParticleSplitterSettings ParticleSplitterSettings { get; set; }
    }

    /// <summary>
    /// How the BSE image is split into particles: pixels at or above the background threshold are particle
    /// pixels; the minimum particle size is given in microns and converted with the BSE pixel size.
    /// </summary>
    public class ParticleSplitterSettings
    {
        public short BackgroundThreshold { get; set; }

        public double BsePixelSizeInMicrons { get; set; }

        public double MinimumParticleSizeInMicrons { get; set; }
    }
}
