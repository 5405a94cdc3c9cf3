/*
 * Modal window model that reads a peak table file, given relative to the current project folder,
 * and wraps it for display under the given title.
 */
namespace MapsPlugin.XPS.ViewModels
{
    using System.IO;

    using Maps.Common.Services;
    using Maps.Plugins.Interfaces.Services;
    using Maps.Plugins.Views.Services.DialogFactoryService.Dialogs;

    using MapsPlugin.XPS.Manager;

    public class PeakTableWindowViewModel : WindowViewModelBase
    {
        private IProjectManagerService projectService => MapsServices.GetService<IProjectManagerService>();

        public override bool IsModal { get; set; } = true;

        public PeakTableWindowViewModel(string title, string pathInProject)
        {
            this.Title = title;

            // A blank path leaves PeakTable null. Otherwise the file is read synchronously during
            // construction.
            if (!string.IsNullOrWhiteSpace(pathInProject))
            {
                // Path.Combine returns pathInProject unchanged if it is already rooted.
                var absolutePath = Path.Combine(projectService.CurrentProject.FileSystemLocation, pathInProject);

                var peakTable = PeakTableReader.Read(absolutePath);

                this.PeakTable = new PeakTableViewModel(peakTable);
            }
        }

        public PeakTableViewModel PeakTable { get; }
    }
}
