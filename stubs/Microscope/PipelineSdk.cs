// Stands in for the imaging SDK's pipeline (Rendario.Imaging.gen.Pipeline, Rendario.Imaging.Pipeline, RIPL): a source
// that the simulated cameras push images into, and the snapshot filter / buffer extractor that take the latest one.
using System;
using Rendario.Common.gen.Metadata;

namespace Rendario.Imaging.gen.Pipeline
{
    public interface IPipelineSource
    {
        Rendario.Imaging.RawImage LatestImage { get; }
        IMetadata LatestMetadata { get; }
        event Action<Rendario.Imaging.RawImage> ImageProduced;
    }

    /// <summary>A source the simulated server pushes images into.</summary>
    public class PipelineSourceClass : IPipelineSource
    {
        public Rendario.Imaging.RawImage LatestImage { get; private set; }
        public IMetadata LatestMetadata { get; private set; }
        public event Action<Rendario.Imaging.RawImage> ImageProduced;

        public void Push(Rendario.Imaging.RawImage image, IMetadata metadata)
        {
            LatestImage = image;
            LatestMetadata = metadata;
            ImageProduced?.Invoke(image);
        }
    }

    public sealed class PipelineInput
    {
        public IPipelineSource Source { get; private set; }
        public void Connect(IPipelineSource source) => Source = source;
        public void Connect(Rendario.Imaging.Pipeline.PipelineSource source) => Source = source?.Source;
        public void Disconnect() => Source = null;
    }

    public interface PipelineBufferExtractor
    {
        PipelineInput Input { get; }
        object GetImageBuffer();
    }

    /// <summary>Hands out the latest image of the connected source.</summary>
    public class PipelineBufferExtractorClass : PipelineBufferExtractor
    {
        public PipelineInput Input { get; } = new PipelineInput();
        public object GetImageBuffer() => Input.Source?.LatestImage?.Clone();
    }
}

namespace Rendario.Imaging.Pipeline
{
    using Rendario.Imaging.gen.Pipeline;

    public sealed class PipelineSource
    {
        private PipelineSource(IPipelineSource source) { Source = source; }
        public IPipelineSource Source { get; }
        public static PipelineSource FromIPipelineSource(IPipelineSource source) => new PipelineSource(source);
    }

    /// <summary>A future image: completes with the next image the source produces.</summary>
    public sealed class FutureImage : IDisposable
    {
        private readonly IPipelineSource source;
        private readonly System.Threading.ManualResetEventSlim done = new System.Threading.ManualResetEventSlim();
        private int remaining;
        private Rendario.Imaging.RawImage image;

        public FutureImage(IPipelineSource source, int count)
        {
            this.source = source;
            remaining = count;
            source.ImageProduced += OnImage;
        }

        private void OnImage(Rendario.Imaging.RawImage produced)
        {
            if (--remaining > 0) return;
            image = produced.Clone();
            done.Set();
        }

        public T Wait<T>() where T : class
        {
            if (!done.Wait(TimeSpan.FromSeconds(30))) throw new TimeoutException("No image arrived.");
            return image as T;
        }

        public void Dispose()
        {
            source.ImageProduced -= OnImage;
            done.Dispose();
        }
    }

    /// <summary>Keeps the latest image and metadata of the connected source.</summary>
    public sealed class SnapshotFilter : IDisposable
    {
        public PipelineInput Input { get; } = new PipelineInput();
        public bool Enabled { get; set; } = true;

        public Rendario.Imaging.RawImage GetImage()
        {
            var image = Input.Source?.LatestImage ?? throw new InvalidOperationException("No image in the pipeline.");
            return image.Clone();
        }

        public object GetImageBuffer() => GetImage();

        public IMetadata GetImageMetadata() => Input.Source?.LatestMetadata ?? new Metadata();

        public FutureImage GetFutureImage(int count) => new FutureImage(Input.Source, count);

        public void Dispose() => Input.Disconnect();
    }
}

namespace Rendario.Imaging.RIPL
{
    public static class Basic
    {
        /// <summary>Multiplies every 16-bit pixel of the source by the factor into the destination, saturating.</summary>
        public static void Multiply(Rendario.Imaging.RawImage source, double factor, Rendario.Imaging.RawImage destination)
        {
            for (var y = 0; y < source.Descriptor.Height; y++)
                for (var x = 0; x < source.Descriptor.Width; x++)
                    destination.SetPixel16(x, y, (ushort)Math.Min(ushort.MaxValue, Math.Round(source.GetPixel16(x, y) * factor)));
        }
    }
}
