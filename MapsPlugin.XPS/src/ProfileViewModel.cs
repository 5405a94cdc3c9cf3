/*
 * Presents one profile entry by name and project-relative path, with a command that opens a
 * magnified data dialog for it. The dialog service is resolved once in the constructor. Each
 * command run builds a fresh dialog view model from the stored name and path.
 */
namespace MapsPlugin.XPS.ViewModels
{

    using Maps.Plugins.Interfaces;
    using Maps.Plugins.Interfaces.Services.DialogService;
    using Maps.Plugins.ViewModels;

    using MapsPlugin.XPS.Manager;

    public class ProfileViewModel : ViewModelBase
    {
        private readonly string name;

        private readonly string pathInProject;

        private IDialogService dialogService;

        public ProfileViewModel(IServiceLocator serviceFactory, string name, string pathInProject)
        {
            this.name = name;
            this.pathInProject = pathInProject;

            this.dialogService = serviceFactory.GetService<IDialogService>();

            this.ShowMagnifiedCommand = Command.CreateCommand(
                "ShowMagnifiedCommand",
                param => this.ShowMagnified());
        }

        public string Name => this.name;

        public string PathInProject => this.pathInProject;

        public Command ShowMagnifiedCommand { get; }

        public void ShowMagnified()
        {
            var vm = new XpsDataMagnifiedViewModel(this.name, this.PathInProject);

            this.dialogService.ShowCustomDialog(vm);
        }
    }
}
