using System.Collections.Generic;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.ProcessingTypes;

namespace WelterenMineralModel.Classification
{
    /// <summary>
    /// Class to cache minerals, textures and measured properties as they are computed for particles and to update the database.
    /// </summary>
    public interface ICompositionHistograms
    {
        /// <summary>
        /// Update one or more histograms based on data newly computed.
        /// </summary>
        /// <param name="classification">map a mineral variation to the abundance.</param>
        void UpdateHistograms(IEnumerable<KeyValuePair<MineralVariationId, double>> classification, double spectralMatch);
        /// <summary>
        /// Update one or more histograms based on data newly computed.
        /// </summary>
        /// <param name="elementConcentrations">the element concentrations to add.</param>
        void UpdateElements(IEnumerable<ElementConcentration> elementConcentrations);
        /// <summary>
        /// All the minerals which have been generated so far.
        /// </summary>
        /// <returns>map mineral ids to the computed histograms</returns>
        IDictionary<MineralId, Rendario.Applications.WelterenMineral.BasicTypes.Models.Histogram> Minerals { get; }
        /// <summary>
        /// All the textures which have been generated so far.
        /// </summary>
        /// <returns>map texture ids to the computed histograms</returns>
        IDictionary<PropertyDescriptorId, Rendario.Applications.WelterenMineral.BasicTypes.Models.Histogram> Textures { get; }
        /// <summary>
        /// All the measured properties which have been generated so far.
        /// </summary>
        /// <returns>map measured property ids to the computed histograms</returns>
        IDictionary<PropertyDescriptorId, Rendario.Applications.WelterenMineral.BasicTypes.Models.Histogram> MeasuredProperties { get; }
        /// <summary>
        /// All the elements  which have been generated so far.
        /// </summary>
        /// <returns>map element z numbers to the computed histograms</returns>
        IDictionary<int, Rendario.Applications.WelterenMineral.BasicTypes.Models.Histogram> Elements { get; }
        /// <summary>
        /// If this implementation caches updates to the histograms, this method causes any remaining information to be updated. 
        /// Intended to be called right at the end, once all particles have been processed. 
        /// </summary>
        void FlushDeferredHistogramUpdates();
        /// <summary>
        /// Property descriptor ids have the same key type as Textures and MeasuredProperties, so
        /// each can be used as a key into those maps; a lookup should allow for the entry being
        /// absent.
        /// </summary>
        PropertyDescriptorId BsePropertyDescriptorId { get; }
        /// <summary>
        /// Id for the spectral match quantity; UpdateHistograms takes the spectral match as a plain
        /// double alongside the classification.
        /// </summary>
        PropertyDescriptorId SpectralMatchPropertyDescriptorId { get; }
        /// <summary>
        /// Id for the count rate quantity. No update method in this interface takes a count rate,
        /// so this histogram is not fed by these update calls.
        /// </summary>
        PropertyDescriptorId CountRatePropertyDescriptorId { get; }
    }
}
