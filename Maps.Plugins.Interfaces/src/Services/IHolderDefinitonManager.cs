using System.Collections.Generic;
using System.Windows.Media;
using Maps.Plugins.Interfaces;

namespace Maps.Plugins.Interfaces.Services
{
    /// <summary>
    /// A service used to save and load <see cref="IHolderDefinition"/> instances.
    /// </summary>
    public interface IHolderDefinitonManager
    {
        /// <summary>
        /// Loads the currently hosting plugins <see cref="IHolderDefinition"/>.
        /// </summary>
        /// <param name="projectPath">The projects path.</param>
        /// <param name="holderInfo">The holder info.</param>
        /// <returns>A <see cref="IHolderDefinition"/> instance or null.</returns>
        IHolderDefinition LoadPluginHolderDefinition(string projectPath, IHolderInfo holderInfo);

        /// <summary>
        /// Loads the given plugins plugins <see cref="IHolderDefinition"/>.
        /// </summary>
        /// <param name="projectPath">The projects path.</param>
        /// <param name="holderInfo">The holder info.</param>
        /// <returns>A <see cref="IHolderDefinition"/> instance or null.</returns>
        IHolderDefinition LoadPluginHolderDefinition(string projectPath, IHolderInfo holderInfo, System.Guid pluginGuid);

        /// <summary>
        /// Examines which plugin is the currently active <see cref="IHolderProvider"/> and stores the given <see cref="IHolderDefinition"/> as its definition.
        /// </summary>
        /// <param name="projectPath">The projects path.</param>
        /// <param name="holderInfo">The holder info.</param>
        void SavePluginHolderDefinitions(IHolderInfo holderInfo, string projectPath);

        /// <summary>
        /// Stores the given <see cref="IHolderDefinition"/> as the definition for the given <see cref="IHolderProvider"/>.
        /// </summary>
        /// <param name="projectPath">The projects path.</param>
        /// <param name="holderInfo">The holder info.</param>
        /// <param name="pluginHolderProvider">The <see cref="IHolderProvider"/> which the holder relates to.</param>
        /// <param name="pluginHolderDefinition">The <see cref="IHolderDefinition"/> defining the holder.</param>
        void SavePluginHolderDefinition(string projectPath, IHolderInfo holderInfo, IHolderProvider pluginHolderProvider, IHolderDefinition pluginHolderDefinition);

        /// <summary>
        ///  Deletes the holder content in the saved project.
        /// </summary>
        /// <param name="projectPath">path to the project from which the holder content should be deleted</param>
        void DeleteProjectHolderContent(string projectPath);

        /// <summary>
        /// Gets all files that contain <see cref="IHolderDefinition"/>'s.
        /// </summary>
        /// <returns></returns>
        IList<string> GetHolderDefinitionFiles();

        /// <summary>
        /// Loads a local calibration for the currently active <see cref="IHolderProvider"/>.
        /// </summary>
        /// <param name="holderInfo">The holder info.</param>
        /// <returns>A <see cref="IHolderDefinition"/> or null</returns>
        IHolderDefinition LoadPluginLocalCalibration(IHolderInfo holderInfo);

        /// <summary>
        /// Loads a local calibration for the given <see cref="IHolderProvider"/> from the given <see cref="IHolderInfo"/>.
        /// </summary>
        /// <param name="holderInfo">The holder info.</param>
        /// <param name="pluginGuid">The plugin guid.</param>
        /// <returns>A <see cref="IHolderDefinition"/> or null</returns>
        IHolderDefinition LoadPluginLocalCalibration(IHolderInfo holderInfo, System.Guid pluginGuid);

        /// <summary>
        /// Saves a <see cref="IHolderDefinition"/> as a local calibration for the current <see cref="IHolderProvider"/> of the <see cref="IHolderInfo"/>.
        /// </summary>
        /// <param name="holderInfo">The holder info.</param>
        /// <param name="pluginHolderDefinition">The holder definition.</param>
        void SavePluginLocalCalibration(IHolderInfo holderInfo, IHolderDefinition pluginHolderDefinition);

        /// <summary>
        /// Saves a <see cref="IHolderDefinition"/> as a local calibration for the the given <see cref="IHolderProvider"/> of the <see cref="IHolderInfo"/>.
        /// </summary>
        /// <param name="holderInfo">The holder info.</param>
        /// <param name="pluginHolderDefinition">The holder definition.</param>
        void SavePluginLocalCalibration(IHolderInfo holderInfo, IHolderDefinition pluginHolderDefinition, System.Guid pluginGuid);

        /// <summary>
        /// Deletes a calibration for the current <see cref="IHolderProvider"/> of the <see cref="IHolderInfo"/>.
        /// </summary>
        /// <param name="holderInfo">The holder info.</param>
        void DeletePluginLocalCalibration(IHolderInfo holderInfo);

        /// <summary>
        /// Deletes a calibration for the given <see cref="IHolderProvider"/> of the <see cref="IHolderInfo"/>.
        /// </summary>
        /// <param name="holderInfo">The holder info.</param>
        void DeletePluginLocalCalibration(IHolderInfo holderInfo, System.Guid pluginGuid);



        /// <summary>
        /// Store a locally offset Calibrartion for the current <see cref="IHolderProvider"/> of the <see cref="IHolderInfo"/>.
        /// </summary>
        /// <param name="holderInfo">The holder info.</param>
        /// <param name="offsetMatrix">The offset matrix.</param>
        void SaveLocalOffset(IHolderInfo holderInfo, Matrix offsetMatrix);

        /// <summary>
        /// Store a locally offset Calibrartion for the given <see cref="IHolderProvider"/> of the <see cref="IHolderInfo"/>.
        /// Useful when a <see cref="IHolderProvider"/> is not currently in use.
        /// </summary>
        /// <param name="holderInfo">The holder info.</param>
        /// <param name="offsetMatrix">The offset matrix.</param>
        void SaveLocalOffset(IHolderInfo holderInfo, System.Guid pluginGuid, Matrix offsetMatrix);

        /// <summary>
        /// Load a locally offset Calibrartion for the current <see cref="IHolderProvider"/> of the <see cref="IHolderInfo"/>.
        /// </summary>
        /// <param name="holderInfo">The holder info.</param>
        /// <returns>An offset matrix or null.</returns>
        Matrix? LoadLocalOffset(IHolderInfo holderInfo);

        /// <summary>
        /// Load a locally offset Calibrartion for the given <see cref="IHolderProvider"/> of the <see cref="IHolderInfo"/>.
        /// Useful when a <see cref="IHolderProvider"/> is not currently in use.
        /// </summary>
        /// <param name="holderInfo">The holder info.</param>
        /// <returns>An offset matrix or null.</returns>
        Matrix? LoadLocalOffset(IHolderInfo holderInfo, System.Guid pluginGuid);

        /// <summary>
        /// Remove a locally offset Calibrartion for the current <see cref="IHolderProvider"/> of the <see cref="IHolderInfo"/>.
        /// </summary>
        /// <param name="holderInfo">The holder info.</param>
        void DeleteLocalOffset(IHolderInfo holderInfo);

        /// <summary>
        /// Remove a locally offset Calibrartion for the given <see cref="IHolderProvider"/> of the <see cref="IHolderInfo"/>.
        /// Useful when a <see cref="IHolderProvider"/> is not currently in use.
        /// </summary>
        /// <param name="holderInfo">The holder info.</param>
        void DeleteLocalOffset(IHolderInfo holderInfo, System.Guid pluginGuid);
    }
}
