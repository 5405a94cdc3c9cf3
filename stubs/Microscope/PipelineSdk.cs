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
        Rendario.Imaging.RawImage GetImageBuffer();
    }

    /// <summary>Hands out the latest image of the connected source.</summary>
    public class PipelineBufferExtractorClass : PipelineBufferExtractor
    {
        public PipelineInput Input { get; } = new PipelineInput();
        public Rendario.Imaging.RawImage GetImageBuffer() => Input.Source?.LatestImage?.Clone();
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

        public Rendario.Imaging.RawImage GetImageBuffer() => GetImage();

        public IMetadata GetImageMetadata() => Input.Source?.LatestMetadata ?? new Metadata();

        public FutureImage GetFutureImage(int count) => new FutureImage(Input.Source, count);

        public void Dispose() => Input.Disconnect();
    }
}

namespace Rendario.Imaging
{
    /// <summary>The imaging library: per-pixel arithmetic, conversions, statistics and filters on raw images.</summary>
    public sealed class RIPL : IDisposable
    {
        public RIPLBasic Basic { get; } = new RIPLBasic();
        public RIPLConversions Conversions { get; } = new RIPLConversions();
        public RIPLStatistics Statistics { get; } = new RIPLStatistics();
        public RIPLFilters Filters { get; } = new RIPLFilters();
        public void Dispose() { }
    }

    public sealed class RIPLBasic
    {
        private static void Apply(RawImage source, RawImage destination, Func<double, double> f)
        {
            for (var y = 0; y < source.Descriptor.Height; y++)
                for (var x = 0; x < source.Descriptor.Width; x++)
                    destination.SetValue(x, y, f(source.GetValue(x, y)));
        }

        public void Multiply(RawImage source, double factor, RawImage destination) => Apply(source, destination, v => v * factor);
        public void Add(RawImage source, double value, RawImage destination) => Apply(source, destination, v => v + value);

        /// <summary>Values below low become lowValue, above high become highValue.</summary>
        public void Threshold(RawImage source, double low, double lowValue, double high, double highValue, RawImage destination)
            => Apply(source, destination, v => v < low ? lowValue : v > high ? highValue : v);
    }

    public sealed class RIPLConversions
    {
        /// <summary>Copies the values of the source into the destination's pixel type.</summary>
        public void Cast(RawImage source, RawImage destination)
        {
            for (var y = 0; y < source.Descriptor.Height; y++)
                for (var x = 0; x < source.Descriptor.Width; x++)
                    destination.SetValue(x, y, source.GetValue(x, y));
        }

        public RawImage Copy(RawImage source, System.Drawing.Rectangle area)
        {
            var copy = new RawImage(new RawImage.DescriptorData(area.Width, area.Height, source.Descriptor.Bits, source.Descriptor.Encoding), RawImage.Access.WRITE);
            for (var y = 0; y < area.Height; y++)
                for (var x = 0; x < area.Width; x++)
                    copy.SetValue(x, y, source.GetValue(area.Left + x, area.Top + y));
            return copy;
        }
    }

    public sealed class RIPLStatistics
    {
        public double Maximum(RawImage image)
        {
            var max = double.MinValue;
            for (var y = 0; y < image.Descriptor.Height; y++)
                for (var x = 0; x < image.Descriptor.Width; x++)
                    max = Math.Max(max, image.GetValue(x, y));
            return max;
        }
    }

    public sealed class RIPLFilters
    {
        /// <summary>Median over the kernel size; edge pixels use the part of the kernel inside the image.</summary>
        public RawImage Median(RawImage image, System.Drawing.Size kernel)
        {
            var result = image.Clone();
            var values = new System.Collections.Generic.List<double>();
            for (var y = 0; y < image.Descriptor.Height; y++)
                for (var x = 0; x < image.Descriptor.Width; x++)
                {
                    values.Clear();
                    for (var dy = -kernel.Height / 2; dy <= kernel.Height / 2; dy++)
                        for (var dx = -kernel.Width / 2; dx <= kernel.Width / 2; dx++)
                        {
                            int px = x + dx, py = y + dy;
                            if (px >= 0 && py >= 0 && px < image.Descriptor.Width && py < image.Descriptor.Height) values.Add(image.GetValue(px, py));
                        }
                    values.Sort();
                    result.SetValue(x, y, values[values.Count / 2]);
                }
            return result;
        }
    }
}
