/*
 * Holds the spatial reduction tuning values. The parameterless constructor supplies defaults:
 * enabled, 3.0 µm range, 0.75 dominance and 0.97 spectral match.
 */
namespace WelterenMineralModel.Measurements
{
   using Newtonsoft.Json;

   public class SpatialReductionSettings
   {
      public SpatialReductionSettings()
      {
         Enabled = true;
         RangeInMicrons = 3.0;
         DominantMineralPercentage = 0.75;
         SpectralMatchThreshold = 0.97;
      }

      public SpatialReductionSettings(bool enabled, double rangeInMicrons, double dominantMineralPercentage, double spectralMatchThreshold)
      {
         Enabled = enabled;
         RangeInMicrons = rangeInMicrons;
         DominantMineralPercentage = dominantMineralPercentage;
         SpectralMatchThreshold = spectralMatchThreshold;
      }

      public bool Enabled { get; set; }

      public double RangeInMicrons { get; set; }

      /// <summary>
      /// A fraction, not a percent. The setup pass compares it with normalised concentrations, and
      /// any value below 1.0 makes it allow two minerals per spectrum.
      /// </summary>
      public double DominantMineralPercentage { get; set; }

      public double SpectralMatchThreshold { get; set; }
   }
}
