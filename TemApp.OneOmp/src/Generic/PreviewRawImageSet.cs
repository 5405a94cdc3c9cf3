/*
 * Serves images from a camera preview task as a fixed-size image set. A snapshot filter is
 * connected to the preview output at construction. Each request waits for the preview, asks the
 * task to show one image and takes the next frame the filter delivers. GetImage also records a
 * Falcon dose for that index, so GetDose returns null until that image has been read. Saving
 * repeats the capture and writes the file on a background task, and disposal disconnects the
 * filter and then stops and disposes the task.
 */
using System;
using System.Threading.Tasks;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Omp.Interface.HelperClasses;
using Rendario.Applications.Common.Omp.Interface.Interface;
using Rendario.Imaging;
using Rendario.Imaging.IO;
using Rendario.Imaging.Pipeline;
using Core.Shared.Utilities.Extensions;
using Core.Shared.Utilities.Interfaces;
using Core.Shared.Utilities.Interfaces.Dispose;
using Core.Shared.Utilities.Interfaces.Dispatcher;
using TemApp.OneOmp.IOM4.Extensions;

namespace TemApp.OneOmp.Generic
{
    public class PreviewRawImageSet : RawImageSet, IPreviewRawImageSet
    {
        private IDisposable<ICameraAcquisitionAndPreviewTask> DisposablePreviewTask { get; }
        private ICameraAcquisitionAndPreviewTask PreviewTask => DisposablePreviewTask.Object;
        private ICameraPreviewContext PreviewContext => PreviewTask.PreviewContext.Object;

        private SnapshotFilter PreviewFilter { get; set; }
        /// <summary>
        /// Holds one slot per image index, filled by GetImage.
        /// </summary>
        private double?[] CalculatedDose { get; }
        protected override int NumberOfImages { get; }


        public PreviewRawImageSet(IDisposable<ICameraAcquisitionAndPreviewTask> previewTask, int numberOfImages)
        {
            DisposablePreviewTask = previewTask.ThrowWhenNull(nameof(previewTask));
            // Fails early when there is no preview context, because the pipeline connects to its
            // output.
            PreviewContext.ThrowWhenNull(nameof(PreviewContext));

            NumberOfImages = numberOfImages;
            CalculatedDose = new double?[numberOfImages];

            InitializePipeline();
        }

        protected override void Dispose(bool disposing)
        {
            if (IsDisposed)
                return;

            if (disposing)
            {
                if (PreviewFilter != null)
                {
                    PreviewFilter.Input.Disconnect();
                    PreviewFilter.Dispose();
                }

                if (PreviewTask != null)
                {
                    PreviewTask.Stop();
                    DisposablePreviewTask.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        private void InitializePipeline()
        {
            PreviewFilter = new SnapshotFilter();

            var previewSource = PipelineSource.FromIPipelineSource(PreviewContext.PreviewOutput);
            PreviewFilter.Input.Connect(previewSource);
        }

        protected override RawImage GetImage(int imageNr)
        {
            ThrowIfImageNrOutOfRange(imageNr);

            PreviewTask.WaitForPreview();

            RawImage image;
            // The future image is requested before ViewSingle triggers the frame, so the wait gets
            // the frame that call produces.
            using (var task = PreviewFilter.GetFutureImage(1))
            {
                PreviewTask.ViewSingle(imageNr);
                image = task.Wait<RawImage>();
            }

            // The dose is computed on the converted image.
            ConvertTo16BitsIfNeeded(ref image);

            CalculatedDose[imageNr] = Dose.CalculateForFalcon(PreviewFilter.GetCOMMetadata(PreviewContext.CameraName), image, PreviewContext.CameraName);

            return image;
        }

        protected virtual double? GetDose(int imageNr)
        {
            ThrowIfImageNrOutOfRange(imageNr);

            return CalculatedDose[imageNr];
        }

        protected virtual void StartSaveImage(int imageNr, string filename)
        {
            ThrowIfImageNrOutOfRange(imageNr);

            PreviewTask.WaitForPreview();

            RawImage rawImage;
            using (var task = PreviewFilter.GetFutureImage(1))
            {
                PreviewTask.ViewSingle(imageNr);
                rawImage = task.Wait<RawImage>();
            }

            // The returned task is discarded, so the caller does not wait for the write; a failure
            // is logged and then only faults that task.
            SaveImageAsync(rawImage, filename);
        }


        private Task SaveImageAsync(RawImage image, string fileName)
        {
            return Task.Run(() =>
            {
                try
                {
                    ConvertTo16BitsIfNeeded(ref image);
                    ImageFileWriter.Save(fileName, image);
                }
                catch (Exception ex)
                {
                    Log.Developer1.Error($"Can not save to {fileName}{Environment.NewLine}{ex}");
                    throw;
                }
                finally
                {
                    // The background task disposes the image whether or not saving succeeded.
                    image.Dispose();
                }
            });
        }

        /// <summary>
        /// The explicit interface members forward to the protected virtual methods, so subclasses
        /// can override the behaviour.
        /// </summary>
        double? IPreviewRawImageSet.GetDose(int imageNr)
        {
            return GetDose(imageNr);
        }

        void IPreviewRawImageSet.StartSaveImage(int imageNr, string filename)
        {
            StartSaveImage(imageNr, filename);
        }
    }
}
