/*
 * Shows the technique of a snap-map result and offers a command that opens its associated file,
 * stored relative to the project folder, in whatever program the system associates with it. The
 * command is enabled only when a non-blank path was supplied. Any failure to launch is logged and
 * reported to the user in an error dialog instead of propagating.
 */
using System;

namespace MapsPlugin.XPS.ViewModels
{
    using System.Diagnostics;
    using System.IO;

    using Maps.Plugins.Interfaces;
    using Maps.Plugins.Interfaces.Services;
    using Maps.Plugins.Interfaces.Services.DialogService;
    using Maps.Plugins.ViewModels;
    using Maps.Logging;
    using Maps.Plugins.ViewModels.Messaging;

    using MapsPlugin.XPS.Manager;

    public class SnapMapViewModel : ViewModelBase
    {
        private IProjectManagerService projectService;

        private IDialogService dialogService;

        public SnapMapViewModel(IServiceLocator serviceFactory, IImageLayer imageLayer, SnapMapParameters snapMapParameters)
        {
            this.dialogService = serviceFactory.GetService<IDialogService>();
            this.projectService = serviceFactory.GetService<IProjectManagerService>();

            this.Technique = snapMapParameters.Technique;

            this.VgpPathInProject = snapMapParameters.VgpPathInProject;

            // The path never changes after construction, so the command's enabled state is fixed
            // for this instance.
            this.OpenVgpFileCommand = Command.CreateCommand(
                "OpenVgpFileCommand",
                param => this.OpenVgpFile(),
                param => !string.IsNullOrWhiteSpace(this.VgpPathInProject));
        }

        public string Technique { get; }

        private string VgpPathInProject { get; }

        public Command OpenVgpFileCommand { get; }

        private void OpenVgpFile()
        {
            // The project folder is read at each invocation, so the path follows whichever project
            // is current when the command runs.
            var path = Path.Combine(this.projectService.CurrentProject.FileSystemLocation, this.VgpPathInProject);

            try
            {
                //We do not specify a certain program to open the file (default application) (debugged in Win7 and Win10)
                _ = Process.Start(path);
            }
            catch (Exception ex)
            {
                // Catches every exception type from the launch, for example a missing file, and
                // shows the full resolved path so the user can check it.
                Log.Error("Error trying to open file " + path, ex);

                this.dialogService.ShowMessage(
                    "Error",
                    "Failed to open file\n" + path + "\nPlease check if the file still exists",
                    Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.ButtonPreset.Ok,
                    Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.DialogIcon.Error);
            }
        }
    }
}
