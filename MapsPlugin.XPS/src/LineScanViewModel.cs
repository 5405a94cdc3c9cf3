/*
 * Backs a line-scan annotation by copying the technique and file paths from the parameters,
 * wrapping each profile and spectrum in its own view model, and selecting the first of each.
 * Changing a selection disposes the bitmap shown before and loads a copy of the new image from the
 * current project's folder. The two commands act on the peaks path and the raw-file path, and each
 * is enabled only when its path is not blank. Image paths and the raw-file path are combined with
 * the current project's FileSystemLocation when they are used, not when the view model is built.
 */
namespace MapsPlugin.XPS.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Drawing;
    using System.IO;

    using Maps.Common.Services;
    using Maps.Plugins.Interfaces;
    using Maps.Plugins.Interfaces.Services;
    using Maps.Plugins.Interfaces.Services.DialogService;
    using Maps.Plugins.ViewModels;
    using Maps.Logging;

    using MapsPlugin.XPS.Manager;

    /// <summary>
    /// Line-scan annotation view: holds profile and spectrum thumbnails plus commands for the peak
    /// table and the raw file.
    /// </summary>
    public class LineScanViewModel : AnnotationViewModel
    {
        /// <summary>
        /// Supplies the current project whose FileSystemLocation the image paths and the raw-file
        /// path are resolved against.
        /// </summary>
        private IProjectManagerService projectService;

        /// <summary>
        /// Used to show the peak table window and the error message when the raw file cannot be
        /// opened.
        /// </summary>
        private IDialogService dialogService;

        /// <summary>
        /// Filled in the constructor in the order the parameters list the profiles; ProfilesEnabled
        /// reads its count.
        /// </summary>
        public IList<ProfileViewModel> Profiles { get; } = new List<ProfileViewModel>();

        public IList<SpectrumViewModel> Spectra { get; } = new List<SpectrumViewModel>();

        public LineScanViewModel(IServiceLocator serviceFactory,
            IAnnotationLayer annotationLayer,
            LineScanParameters lineScanParameters)
            : base(serviceFactory, null)
        {
            // The base constructor is passed null and the layer is assigned here; ShowPeakTable
            // later reads its DisplayName for the window title.
            this.CurrentLayer = annotationLayer;

            // Both services are resolved once and kept for the life of the view model.
            this.dialogService = serviceFactory.GetService<IDialogService>();
            this.projectService = serviceFactory.GetService<IProjectManagerService>();

            this.Technique = lineScanParameters.Technique;

            foreach (var prof in lineScanParameters.Profiles)
            {
                // Each entry keeps only a name and a path relative to the project folder; no image
                // is read until an entry is selected.
                this.Profiles.Add(new ProfileViewModel(serviceFactory, prof.Name, prof.ImagePathInProject));
            }

            // Selecting the first entry runs the setter, which loads its thumbnail from disk
            // during construction.
            if (this.Profiles.Count > 0)
            {
                this.SelectedProfile = this.Profiles[0];
            }

            foreach (var spectrum in lineScanParameters.Spectra)
            {
                this.Spectra.Add(new SpectrumViewModel(serviceFactory, spectrum.Name, spectrum.ImagePathInProject));
            }

            if (this.Spectra.Count > 0)
            {
                this.SelectedSpectrum = this.Spectra[0];
            }

            // Stored before the command is created, although can-execute reads the property only
            // when it is evaluated.
            this.PeaksPathInProject = lineScanParameters.PeaksPathInProject;

            // Can-execute depends on a path that is fixed at construction, so the command's
            // enabled state never changes afterwards.
            this.ShowPeakTableCommand = Command.CreateCommand(
                "ShowPeakTableCommand",
                param => this.ShowPeakTable(),
                param => !string.IsNullOrWhiteSpace(this.PeaksPathInProject));

            this.VgpPathInProject = lineScanParameters.VgpPathInProject;

            this.OpenVgpFileCommand = Command.CreateCommand(
                "OpenVgpFileCommand",
                param => this.OpenVgpFile(),
                param => !string.IsNullOrWhiteSpace(this.VgpPathInProject));
        }

        public string Technique { get; }

        /// <summary>
        /// Computed on each read and raises no change notification of its own.
        /// </summary>
        public bool ProfilesEnabled => this.Profiles != null && this.Profiles.Count > 0;

        private ProfileViewModel selectedProfile;

        public ProfileViewModel SelectedProfile
        {
            get
            {
                return this.selectedProfile;
            }

            set
            {
                // A reference comparison, so re-selecting the same entry neither notifies nor
                // reloads the image.
                if (this.selectedProfile != value)
                {
                    this.selectedProfile = value;
                    // The notification fires before the reload, so listeners briefly see the new
                    // selection with the previous thumbnail.
                    this.OnPropertyChanged(nameof(this.SelectedProfile));
                    this.UpdateSelectedProfileThumbnail();
                }
            }
        }

        private Bitmap selectedProfileThumbnail;

        public Bitmap SelectedProfileThumbnail
        {
            get
            {
                return this.selectedProfileThumbnail;
            }

            // Only the update method replaces the bitmap; this view model owns it and disposes it
            // when the selection changes.
            private set
            {
                if (this.selectedProfileThumbnail != value)
                {
                    this.selectedProfileThumbnail = value;
                    this.OnPropertyChanged(nameof(this.SelectedProfileThumbnail));
                }
            }
        }

        /// <summary>
        /// Disposes the current bitmap, clears it, and then loads the selected profile's file. With
        /// a null selection the thumbnail stays null.
        /// </summary>
        private void UpdateSelectedProfileThumbnail()
        {
            // Dispose the old image
            if (this.SelectedProfileThumbnail != null)
            {
                this.SelectedProfileThumbnail.Dispose();
                // Clearing right after the dispose raises a change, so no binding keeps a disposed
                // bitmap even if the load below fails.
                this.SelectedProfileThumbnail = null;
            }

            if (this.SelectedProfile != null)
            {
                // A missing or unreadable file is logged and leaves the thumbnail empty.
                try
                {
                    // Path.Combine returns the second argument unchanged when it is rooted, so an
                    // absolute PathInProject ignores the project folder; a missing current project
                    // throws here and lands in the catch.
                    var absolutePath = Path.Combine(projectService.CurrentProject.FileSystemLocation, this.SelectedProfile.PathInProject);
                    // Copying into a new Bitmap and disposing the source releases the file lock that
                    // Image.FromFile holds for the image's lifetime.
                    using (var old = Image.FromFile(absolutePath))
                    {
                        var tmp = new Bitmap(old);

                        this.SelectedProfileThumbnail = tmp;
                    }
                }
                catch (Exception ex)
                {
                    // The thumbnail stays null after a failure because it was already cleared
                    // above.
                    Log.Error("Error loading profile image " + this.SelectedProfile.PathInProject, ex);
                }
            }
        }

        /// <summary>
        /// True when at least one spectrum exists; like ProfilesEnabled, it is recomputed on each
        /// read without notification.
        /// </summary>
        public bool SpectraEnabled => this.Spectra != null && this.Spectra.Count > 0;

        private SpectrumViewModel selectedSpectrum;

        public SpectrumViewModel SelectedSpectrum
        {
            get
            {
                return this.selectedSpectrum;
            }

            set
            {
                if (this.selectedSpectrum != value)
                {
                    this.selectedSpectrum = value;
                    // As with profiles, listeners are notified before the old spectrum bitmap is
                    // disposed and replaced.
                    this.OnPropertyChanged(nameof(this.SelectedSpectrum));
                    this.UpdateSelectedSpectrumThumbnail();
                }
            }
        }

        private Bitmap selectedSpectrumThumbnail;

        public Bitmap SelectedSpectrumThumbnail
        {
            get
            {
                return this.selectedSpectrumThumbnail;
            }

            private set
            {
                if (this.selectedSpectrumThumbnail != value)
                {
                    this.selectedSpectrumThumbnail = value;
                    this.OnPropertyChanged(nameof(this.SelectedSpectrumThumbnail));
                }
            }
        }

        /// <summary>
        /// Works like the profile version for the spectrum bitmap: it disposes and clears the old
        /// image, loads the selected file, and leaves null on any failure.
        /// </summary>
        private void UpdateSelectedSpectrumThumbnail()
        {
            // Dispose the old image
            if (this.SelectedSpectrumThumbnail != null)
            {
                this.SelectedSpectrumThumbnail.Dispose();
                this.SelectedSpectrumThumbnail = null;
            }

            if (this.SelectedSpectrum != null)
            {
                try
                {
                    var absolutePath = Path.Combine(projectService.CurrentProject.FileSystemLocation, this.SelectedSpectrum.PathInProject);
                    // Same copy-then-dispose pattern as the profile thumbnail, so the spectrum file is
                    // not kept locked.
                    using (var old = Image.FromFile(absolutePath))
                    {
                        var tmp = new Bitmap(old);

                        this.SelectedSpectrumThumbnail = tmp;
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("Error loading spectrum image " + this.SelectedSpectrum.PathInProject, ex);
                }
            }
        }

        /// <summary>
        /// Kept relative to the project folder; it is passed to the peak table window as it is and
        /// not combined here.
        /// </summary>
        private string PeaksPathInProject { get; }

        public Command ShowPeakTableCommand { get; }

        private void ShowPeakTable()
        {
            // Title falls back to null when no layer is set; the peak file is read inside the
            // window view model's constructor.
            var vm = new PeakTableWindowViewModel(this.CurrentLayer?.DisplayName, this.PeaksPathInProject);

            this.dialogService.ShowCustomDialog(vm);
        }

        private string VgpPathInProject { get; }

        public Command OpenVgpFileCommand { get; }

        /// <summary>
        /// Shells out to the system's default handler for the raw file.
        /// </summary>
        private void OpenVgpFile()
        {
            // Combined outside the try block, so only failures of Process.Start are logged and
            // shown to the user.
            var path = Path.Combine(this.projectService.CurrentProject.FileSystemLocation, this.VgpPathInProject);

            try
            {
                // We do not specify a certain program to open the file (default application) (debugged in Win7 and Win10)
                _ = Process.Start(path);
            }
            catch (Exception ex)
            {
                // Any failure, such as a missing file or no associated program, is logged and
                // reported, never rethrown.
                Log.Error("Error trying to open file " + path, ex);

                // The message shows the full absolute path so the user can check the file's
                // location.
                this.dialogService.ShowMessage(
                    "Error",
                    "Failed to open file\n" + path + "\nPlease check if the file still exists",
                    Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.ButtonPreset.Ok,
                    Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.DialogIcon.Error);
            }
        }
    }
}
