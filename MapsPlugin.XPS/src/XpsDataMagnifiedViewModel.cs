using System;
using System.Drawing;
using System.IO;
using Maps.Logging;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Maps.Plugins.Views.Services.DialogFactoryService.Dialogs;

namespace MapsPlugin.XPS.ViewModels
{
    /// <summary>
    /// Window showing one spectrum image enlarged; the bitmap is read once when the view model is
    /// built and released when the window closes.
    /// </summary>
    public class XpsDataMagnifiedViewModel : WindowViewModelBase
    {
        private IProjectManagerService projectService => Maps.Common.Services.MapsServices.GetService<IProjectManagerService>();

        public XpsDataMagnifiedViewModel(string title, string pathInProject)
        {
            Title = title;
            // Wrapping in a new Bitmap copies the pixels, but the Image from FromFile is never
            // disposed, so the file may stay locked until it is collected. A missing or unreadable
            // file is logged and leaves the image empty.
            try
            {
                SpectrumImage = new Bitmap(Image.FromFile(Path.Combine(projectService.CurrentProject.FileSystemLocation,
                    pathInProject)));
            }
            catch (Exception e)
            {
                Log.Error("Error loading image " + pathInProject, e);
            }

            Closing += XpsDataMagnifiedViewModel_Closing;
        }

        /// <summary>
        /// After closing, SpectrumImage is null, so a binding that reads it later gets no image.
        /// </summary>
        private void XpsDataMagnifiedViewModel_Closing(object sender, EventArgs e)
        {
            SpectrumImage?.Dispose();
            SpectrumImage = null;
        }

        public Bitmap SpectrumImage { get; private set; }

        public override bool IsModal { get; set; }

        private bool isActivated;
        public bool IsActivated
        {
            get => isActivated;
            set
            {
                if (isActivated != value)
                {
                    isActivated = value;
                    this.OnPropertyChanged("IsActivated");
                }
            }
        }
    }
}
