// Stands in for the imaging SDK's scanning interfaces (Rendario.Imaging.gen.Scanning): raster patterns made by a
// pattern factory and the scan task that drives STEM detector contexts over them. The simulated microscope scans the
// simulated specimen: each started frame renders one image per connected detector context.
using System;
using System.Collections.Generic;
using Rendario.Common.gen;
using Rendario.Imaging.gen.Pipeline;

namespace Rendario.Common.gen
{
    public interface RectangleFloat { double left { get; set; } double top { get; set; } double right { get; set; } double bottom { get; set; } }
    public class RectangleFloatClass : RectangleFloat { public double left { get; set; } public double top { get; set; } public double right { get; set; } public double bottom { get; set; } }
}

namespace Rendario.Imaging.gen.Scanning
{
    public enum SynchronizationSourceType { Software, VGUN }
    public enum ScanSynchronizationType { None, Ac, AllFrames }

    /// <summary>Where the beam is left when a scan ends.</summary>
    public interface ScanPosition { uint PatternRepeatCycle { get; set; } }
    public class ScanPositionClass : ScanPosition { public uint PatternRepeatCycle { get; set; } }

    public interface IRasterScan
    {
        Size2DInt Size { get; }
        double DwellTime { get; }
        SynchronizationSourceType ScanSynchronizationSource { get; set; }
        ScanSynchronizationType ScanSynchronization { get; set; }
        RectangleFloat SelectedArea { get; set; }
    }

    public interface RasterScan : IRasterScan { }

    public class RasterScanClass : RasterScan
    {
        public Size2DInt Size { get; set; }
        public double DwellTime { get; set; }
        public SynchronizationSourceType ScanSynchronizationSource { get; set; }
        public ScanSynchronizationType ScanSynchronization { get; set; }
        public RectangleFloat SelectedArea { get; set; }
    }

    public interface PatternFactory
    {
        RasterScan CreateRaster(Size2DInt size, double dwellTime);
    }

    public class PatternFactoryClass : PatternFactory
    {
        public RasterScan CreateRaster(Size2DInt size, double dwellTime)
            => new RasterScanClass { Size = new Size2DIntClass { width = size.width, height = size.height }, DwellTime = dwellTime };
    }

    /// <summary>A detector context a scan task fills: it renders a frame into its output.</summary>
    public interface IScanningDetectorContext
    {
        IPipelineSource Output { get; }
        void RenderFrame(IRasterScan pattern);
    }

    public interface IScanTask : IDisposable
    {
        IList<IScanningDetectorContext> ScanningDetectorContexts { get; }
        void SetScanPattern(IRasterScan pattern);
        void SetEndPosition(ScanPosition endPosition);
        void Start();
        void Continue();
        void Wait();
        void Synchronize();
        void Abort();
        bool IsIdle();
        bool IsStopping();
    }

    /// <summary>The simulated scan task: Start and Continue each scan one frame on every detector context.</summary>
    public sealed class SimulatedScanTask : IScanTask
    {
        private IRasterScan pattern;
        private bool running;

        public IList<IScanningDetectorContext> ScanningDetectorContexts { get; } = new List<IScanningDetectorContext>();
        public ScanPosition EndPosition { get; private set; }
        public int FramesScanned { get; private set; }

        public void SetScanPattern(IRasterScan pattern) => this.pattern = pattern;
        public void SetEndPosition(ScanPosition endPosition) => EndPosition = endPosition;

        public void Start()
        {
            if (pattern == null) throw new InvalidOperationException("No scan pattern set.");
            running = true;
            Scan();
        }

        public void Continue()
        {
            if (running) Scan();
        }

        private void Scan()
        {
            foreach (var context in ScanningDetectorContexts) context.RenderFrame(pattern);
            FramesScanned++;
        }

        public void Wait() { }
        public void Synchronize() { }
        public void Abort() => running = false;
        public bool IsIdle() => !running;
        public bool IsStopping() => false;
        public void Dispose() => running = false;
    }
}
