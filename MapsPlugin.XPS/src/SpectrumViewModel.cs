/*
 * Presents one spectrum entry by name and project-relative path, with a command that opens a
 * magnified data dialog for it. Each run of the command creates a new dialog view model from the
 * stored name and path. It hands that view model to the dialog service resolved at construction.
 */
namespace MapsPlugin.XPS.ViewModels
{
    using Maps.Plugins.Interfaces;
    using Maps.Plugins.Interfaces.Services.DialogService;
    using Maps.Plugins.ViewModels;

    using MapsPlugin.XPS.Manager;

    public class SpectrumViewModel : ViewModelBase
    {
        private readonly string name;

        private readonly string pathInProject;

        private IDialogService dialogService;

        public SpectrumViewModel(IServiceLocator serviceFactory, string name, string pathInProject)
        {
            this.name = name;
            this.pathInProject = pathInProject;

            this.dialogService = serviceFactory.GetService<IDialogService>();

            this.ShowMagnifiedXpsDataCommand = Command.CreateCommand(
                "ShowMagnifiedXpsDataCommand",
                param => this.ShowMagnifiedXpsData());
        }

        public string Name => this.name;

        public string PathInProject => this.pathInProject;

        public Command ShowMagnifiedXpsDataCommand { get; }

        public void ShowMagnifiedXpsData()
        {
            // Uses the same dialog view model type as the profile entries.
            var vm = new XpsDataMagnifiedViewModel(this.name, this.PathInProject);

            this.dialogService.ShowCustomDialog(vm);
        }
    }
}
