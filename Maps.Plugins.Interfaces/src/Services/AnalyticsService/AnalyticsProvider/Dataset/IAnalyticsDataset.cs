/*
 * Defines the contract for one analytics dataset: its acquisition lifecycle, its channels and
 * metadata, and its persistence. A caller checks CanSetup and CanAcquire, calls Setup, then calls
 * Acquire with AcquisitionParameters, and can call Stop or Reset. Most state is exposed as a
 * property paired with a change event, such as CanAcquire with CanAcquireChanged and SetupHint
 * with SetupHintChanged, so user interfaces can poll or subscribe. Datasets can also take settings
 * from an IAnalyticsTemplate, copy another dataset, and be saved under an optional configuration
 * provider.
 */
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.Dataset.AnalyticsDatasetParameters;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.TileLayer.LayerData;
using System;
using System.Collections.Generic;

namespace Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.Dataset
{
    public interface IAnalyticsDataset
    {
        AcquisitionState AcquisitionState { get; }

        event EventHandler ProcessingFinished;
        event EventHandler ChannelListChanged;

        /// <summary>
        /// Delivers image results one at a time, while Acquire returns its results as a list.
        /// </summary>
        event EventHandler<IImageResult> onImageResultAvailable;

        string AcquisitionDescription { get; }

        event EventHandler AcquisitionDescriptionChanged;

        Guid Id { get; }

        bool IsAcquisitionEnabled { get; set; }

        event EventHandler IsAcquisitionEnabledChanged;

        IAnalyticsSetupResult Setup();

        void Reset();

        bool CanSetup { get; }

        string SetupHint { get; }

        event EventHandler SetupHintChanged;

        /// <summary>
        /// Takes the acquisition parameters and returns the collected image results as a list.
        /// </summary>
        List<IImageResult> Acquire(AcquisitionParameters acquisitionParameters);

        bool CanAcquire { get; }

        event EventHandler CanAcquireChanged;

        /// <summary>
        /// Holds the text that explains the current CanAcquire value.
        /// </summary>
        string CanAcquireHint { get; }

        void Stop();

        List<IChannel> Channels { get; }

        Dictionary<string, string> Metadata { get; }

        event EventHandler MetadataChanged;

        void ApplyTemplate(IAnalyticsTemplate analyticsTemplate);

        IAnalyticsDatasetParameters DatasetParameters { get; }

        bool HasNanominRecipeSelected { get; }
        
        string NanominProcessingRecipe { get; }
        /// <summary>
        /// The configuration provider is optional and defaults to null, so callers may omit it.
        /// </summary>
        string GetExtraFilesDirectory(IConfigurationProvider projectConfigurationProvider = null);
        void Save(IConfigurationProvider projectConfigurationProvider = null);
        List<IAnalyticsChannelGroup> ChannelGroups { get; }
        /// <summary>
        /// Takes another dataset as the source to copy from.
        /// </summary>
        void Copy(IAnalyticsDataset analyticsDataset);

        void StartBatchAcquisition();
        void StopBatchAcquisition();
        string Workspace { get; }
    }
}
