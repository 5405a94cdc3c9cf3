/*
 * Backs the plugin's main menu. Two commands forward to the tomography import service, and a flag
 * read from configuration tells the view whether batch-position import is offered. Batch import
 * prompts for an XML file, stops quietly unless the dialog returns Ok, and turns any import
 * exception into a log entry and an error message box.
 */
using System;
using System.Windows.Input;
using Rendario.Applications.Perseus.Plugin.Tomography.Plugin.Manager;
using Rendario.Applications.Perseus.Plugin.Tomography.Plugin.Properties;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Services;
using Maps.Plugins.ViewModels;
using Maps.Logging;

namespace Rendario.Applications.Perseus.Plugin.Tomography.Plugin.ViewModels
{
    /// <summary>
    /// View model that implements the action to invoke when a given menu item is selected
    /// </summary>
    public class PluginMainMenuViewModel : ViewModelBase
    {
        private readonly IDialogService dialogService;
        private readonly ITomographyImportService tomographyImportService;

        public ICommand ImportTomographyPresetsCommand { get; }

        public ICommand ImportTomographyBatchPositionsCommand { get; }

        /// <summary>
        /// Copied once in the constructor, so later changes to the configuration object are not
        /// reflected here.
        /// </summary>
        public bool EnableBatchPositionsImport { get; }

        public PluginMainMenuViewModel(
            IDialogService dialogService,
            ITomographyImportService tomographyImportService,
            ITomographyConfiguration tomographyConfiguration)
        {
            this.dialogService = dialogService;
            this.tomographyImportService = tomographyImportService;
            this.ImportTomographyPresetsCommand = new RelayCommand(
                (_) => { ImportTomographyPresets(); });
            this.ImportTomographyBatchPositionsCommand = new RelayCommand(
                (_) => { ImportTomographyBatchPositions(); });
            this.EnableBatchPositionsImport = tomographyConfiguration.EnableBatchPositionsImport;
        }

        private void ImportTomographyBatchPositions()
        {
            // The filter offers only .xml files, and xml is given as the default extension.
            var filePromptResult = dialogService.PromptForOpenFile(
                null,
                null,
                String.Empty,
                "Batch positions files (*.xml)|*.xml",
                "xml");

            // Any result other than Ok, such as a cancel, ends here before the import service is
            // called.
            if (filePromptResult.Result != MessageDialog.Result.Ok)
            {
                return;
            }

            try
            {
                tomographyImportService.ImportBatchPositions(filePromptResult.SelectedFilename);
            }
            catch (Exception exception)
            {
                Log.Error("Error importing batch positions", exception);

                var title = Resources.PluginMainMenuViewModel_ImportBatchPositions_CannotImportTitle;
                var message = string.Format(Resources.PluginMainMenuViewModel_ImportBatchPositions_CannotImportMessage, exception.Message);
                dialogService.ShowMessage(title, message, MessageDialog.ButtonPreset.OK, MessageDialog.DialogIcon.Error);
            }
        }

        private void ImportTomographyPresets()
        {
            // Unlike batch import, there is no file prompt or exception handling on this path; the
            // service is called directly.
            tomographyImportService.ImportPresets();
        }
    }
}
