/*
 * Turns an XpsDataParameters record into an annotation view model: it copies the technique, wraps
 * each spectrum as a SpectrumViewModel and selects the first one. Each change of selection
 * disposes the previous thumbnail and loads the new spectrum's image from the current project
 * folder into a Bitmap. Two commands work from project-relative paths and are enabled only when
 * their path is not blank. One opens a peak table dialog and the other passes a VGP session file
 * to Process.Start. Every path is joined to the project's FileSystemLocation at the moment it is
 * used.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.ViewModels;
using Maps.Logging;
using MapsPlugin.XPS.Manager;

namespace MapsPlugin.XPS.ViewModels
{
    public class XpsDataViewModel : AnnotationViewModel
    {
        public string Technique { get; } = string.Empty;
        public IList<SpectrumViewModel> Spectra { get; } = new List<SpectrumViewModel>();

        #region Private members

        private IProjectManagerService projectService;

        private Maps.Plugins.Interfaces.Services.DialogService.IDialogService dialogService;

        private SpectrumViewModel selectedSpectrum;
        private Bitmap selectedSpectrumThumbnail;

        #endregion

        #region Construct / destruct

        public XpsDataViewModel(IServiceLocator serviceFactory, IAnnotationLayer annotationLayer, XpsDataParameters xpsDataParameters) : base(serviceFactory)
        {
            CurrentLayer = annotationLayer;

            dialogService = serviceFactory.GetService<IDialogService>();
            // projectService has to be set before SelectedSpectrum is assigned below, because that
            // setter loads the thumbnail through projectService.CurrentProject.
            projectService = serviceFactory.GetService<IProjectManagerService>();

            Technique = xpsDataParameters.Technique;
            foreach (var spectrum in xpsDataParameters.Spectra)
            {
                Spectra.Add(new SpectrumViewModel(serviceFactory, spectrum.Name, spectrum.ImagePathInProject));
            }

            // With no spectra, SelectedSpectrum and SelectedSpectrumThumbnail both stay null.
            if (Spectra.Count > 0)
            {
                SelectedSpectrum = Spectra[0];
            }

            PeaksPathInProject = xpsDataParameters.PeaksPathInProject;

            ShowPeakTableCommand = Command.CreateCommand("ShowPeakTableCommand", (param) =>
            {
                ShowPeakTable();
            }, (param) =>
            {
                // A null, empty or whitespace-only path such as "  " disables the command, so
                // ShowPeakTable never runs without a path.
                return !string.IsNullOrWhiteSpace(PeaksPathInProject);
            });

            VgpPathInProject = xpsDataParameters.VgpPathInProject;

            OpenVgpFileCommand = Command.CreateCommand("OpenVgpFileCommand", (param) =>
            {
                OpenVgpFile();
            }, (param) =>
            {
                return !string.IsNullOrWhiteSpace(VgpPathInProject);
            });
        }

        #endregion

        #region Public properties

        public SpectrumViewModel SelectedSpectrum
        {
            get => selectedSpectrum;
            set
            {
                // This compares references, so assigning the spectrum that is already selected
                // neither raises a notification nor reloads the image.
                if (selectedSpectrum != value)
                {
                    selectedSpectrum = value;
                    OnPropertyChanged("SelectedSpectrum");
                    // The thumbnail is reloaded after the selection notification, which raises a
                    // second change notification for SelectedSpectrumThumbnail.
                    UpdateSelectedSpectrumThumbnail();
                }
            }
        }

        public Bitmap SelectedSpectrumThumbnail
        {
            get => selectedSpectrumThumbnail;
            private set
            {
                if (selectedSpectrumThumbnail != value)
                {
                    selectedSpectrumThumbnail = value;
                    OnPropertyChanged("SelectedSpectrumThumbnail");
                }
            }
        }

        /// <summary>
        /// The old bitmap is disposed and cleared before the new load, so a failed load leaves the
        /// thumbnail null rather than showing the previous spectrum's image.
        /// </summary>
        private void UpdateSelectedSpectrumThumbnail()
        {
            //dispose of resource loaded
            if (SelectedSpectrumThumbnail != null)
            {
                SelectedSpectrumThumbnail.Dispose();
                SelectedSpectrumThumbnail = null;
            }

            if (this.SelectedSpectrum != null)
            {
                // A missing or unreadable image file is logged and leaves the thumbnail empty.
                try
                {
                    // For example, location "C:\proj" and path "xps\s1.png" combine to
                    // "C:\proj\xps\s1.png"; a missing file or a null CurrentProject ends in the
                    // catch below.
                    this.SelectedSpectrumThumbnail = new Bitmap(Image.FromFile(
                        Path.Combine(this.projectService.CurrentProject.FileSystemLocation, this.SelectedSpectrum.PathInProject)));
                }
                catch (Exception e)
                {
                    Log.Error("Error loading spectrum image " + this.SelectedSpectrum.PathInProject, e);
                }
            }
        }

        #endregion

        #region Peaks Table

        private string PeaksPathInProject { get; }

        public Command ShowPeakTableCommand { get; }

        private void ShowPeakTable()
        {
            // If CurrentLayer is null, the window gets a null display name.
            var dataViewModel = new PeakTableWindowViewModel(CurrentLayer?.DisplayName, this.PeaksPathInProject);
            dialogService.ShowCustomDialog(dataViewModel);
        }

        #endregion

        #region Open Vgp Session File

        private string VgpPathInProject { get; }

        public Command OpenVgpFileCommand { get; }

        private void OpenVgpFile()
        {
            // The path is built at click time, so it follows whatever project is current then.
            var vgpFilePath = Path.Combine(projectService.CurrentProject.FileSystemLocation, VgpPathInProject);

            try
            {
                Process.Start(vgpFilePath);
            }
            catch (Exception e)
            {
                // The failure is logged and also shown to the user, so a missing or unopenable
                // file does not fail silently.
                Log.Error("Error trying to open file " + vgpFilePath, e);

                dialogService.ShowMessage("Error",
                    "Failed to open file\n" + vgpFilePath + "\nPlease check if the file still exists",
                    MessageDialog.ButtonPreset.Ok, MessageDialog.DialogIcon.Error);
            }
        }

        #endregion
    }

}
