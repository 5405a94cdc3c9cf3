// Stands in for the rest of the microscope server's interop the instrument layer names: the detector collection
// (IomCoreRCW.IDetectors4), the piezo stage (IomStageRCW.IPiezoStage), STEM detectors and scanning
// (IomAcquisitionStemRCW, IomAcquisitionScanRCW), EDX detectors (IomAcquisitionEdxRCW), the energy filter
// (IomEnergyFilterRCW) and the legacy camera list's detector (IomLegacyRCW). The simulated microscope
// has a plain (HAADF) and a segmented (DF4) STEM detector, a Super-X EDX detector (with its contexts) and an imaging filter, each keeping its state.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rendario.Common.gen;
using Rendario.Imaging.gen.Pipeline;

namespace IomCoreRCW
{
    public interface IDetectors4
    {
        IEnumerable Cameras { get; }
        IEnumerable Cameras2 { get; }
        IEnumerable Stem { get; }
        IEnumerable Edx { get; }
    }
}

namespace IomStageRCW
{
    public interface IPiezoStage
    {
        bool IsEnabled();
        StagePosition Setpoint { get; }
        StageVelocity JogVelocity { get; }
        void Enable();
        void Disable();
        void GetPositionRange(out StagePosition minPosition, out StagePosition maxPosition);
        void StartGotoRel(int axisMask, StagePosition target, StageVelocity velocity);
        void StartJog(int axisMask, StageVelocity velocity);
        void Stop(int axisMask);
        void WaitMoveCompleted(int axisMask, double timeout);
        void ResetPosition(int axisMask, StagePosition position, StageVelocity velocity);
    }

    /// <summary>The simulated piezo stage: a setpoint within +-2 um on x and y, +-1 um on z; a jog moves the jogged axes
    /// at the jog velocity (metres per second) until stopped.</summary>
    public sealed class SimulatedPiezoStage : IPiezoStage
    {
        private bool enabled;
        private readonly StagePositionClass setpoint = new StagePositionClass();
        private int jogMask;
        private DateTime jogSince;

        public bool IsEnabled() => enabled;

        public StagePosition Setpoint
        {
            get
            {
                FoldJog();
                return new StagePositionClass { x = setpoint.x, y = setpoint.y, z = setpoint.z };
            }
        }

        public StageVelocity JogVelocity { get; private set; }
        public void Enable() { enabled = true; JogVelocity = new StageVelocityClass(); }
        public void Disable() { Stop(7); enabled = false; JogVelocity = null; }

        public void GetPositionRange(out StagePosition minPosition, out StagePosition maxPosition)
        {
            minPosition = new StagePositionClass { x = -2e-6, y = -2e-6, z = -1e-6 };
            maxPosition = new StagePositionClass { x = 2e-6, y = 2e-6, z = 1e-6 };
        }

        private void Add(int axisMask, double x, double y, double z)
        {
            GetPositionRange(out var min, out var max);
            if ((axisMask & 1) != 0) setpoint.x = Math.Max(min.x, Math.Min(max.x, setpoint.x + x));
            if ((axisMask & 2) != 0) setpoint.y = Math.Max(min.y, Math.Min(max.y, setpoint.y + y));
            if ((axisMask & 4) != 0) setpoint.z = Math.Max(min.z, Math.Min(max.z, setpoint.z + z));
        }

        private void FoldJog()
        {
            var now = DateTime.UtcNow;
            if (jogMask != 0)
            {
                var seconds = (now - jogSince).TotalSeconds;
                Add(jogMask, JogVelocity.x * seconds, JogVelocity.y * seconds, JogVelocity.z * seconds);
            }
            jogSince = now;
        }

        public void StartGotoRel(int axisMask, StagePosition target, StageVelocity velocity)
        {
            if (!enabled) throw new InvalidOperationException("Piezo stage is not enabled.");
            FoldJog();
            Add(axisMask, target.x, target.y, target.z);
        }

        public void StartJog(int axisMask, StageVelocity velocity)
        {
            if (!enabled) throw new InvalidOperationException("Piezo stage is not enabled.");
            FoldJog();
            JogVelocity = velocity;
            jogMask = axisMask;
        }

        public void Stop(int axisMask)
        {
            FoldJog();
            jogMask &= ~axisMask;
            if (jogMask == 0 && enabled) JogVelocity = new StageVelocityClass();
        }

        public void WaitMoveCompleted(int axisMask, double timeout) { }

        public void ResetPosition(int axisMask, StagePosition position, StageVelocity velocity)
        {
            FoldJog();
            if ((axisMask & 1) != 0) setpoint.x = position.x;
            if ((axisMask & 2) != 0) setpoint.y = position.y;
            if ((axisMask & 4) != 0) setpoint.z = position.z;
        }
    }
}

namespace IomAcquisitionStemRCW
{
    public enum StemDetectorBitDepth { e8BitStemDetectorBitDepth, e16BitStemDetectorBitDepth }
    public enum OffsetMode { eAutoOffsetMode, eUserOffsetMode }

    public interface IStemDetectorContext
    {
        StemDetectorBitDepth BitDepth { get; set; }
        IPipelineSource Output { get; }
        void RenderFrame(Rendario.Imaging.gen.Scanning.IRasterScan pattern);
    }

    public interface IStemDetector
    {
        string Name { get; }
        bool IsAvailable();
        void Enable();
        IStemDetectorContext CreateContext();
    }

    /// <summary>A simulated STEM detector (annular dark field): a frame shows the simulated specimen over the scanned area.</summary>
    public sealed class SimulatedStemDetector : IStemDetector
    {
        public SimulatedStemDetector(string name) { Name = name; }
        public string Name { get; }
        public bool IsEnabled { get; private set; }
        public bool IsAvailable() => true;
        public void Enable() => IsEnabled = true;
        public IStemDetectorContext CreateContext() => new SimulatedStemDetectorContext();
    }

    public sealed class SimulatedStemDetectorContext : IStemDetectorContext
    {
        private readonly PipelineSourceClass output = new PipelineSourceClass();
        public StemDetectorBitDepth BitDepth { get; set; } = StemDetectorBitDepth.e16BitStemDetectorBitDepth;
        public IPipelineSource Output => output;

        public void RenderFrame(Rendario.Imaging.gen.Scanning.IRasterScan pattern)
        {
            var bits = BitDepth == StemDetectorBitDepth.e8BitStemDetectorBitDepth ? 8 : 16;
            var image = new Rendario.Imaging.RawImage(new Rendario.Imaging.RawImage.DescriptorData(pattern.Size.width, pattern.Size.height, bits, Rendario.Imaging.RawImage.Encoding.UNSIGNED), Rendario.Imaging.RawImage.Access.WRITE);
            MicroscopeStub.SimulatedSpecimen.RenderScan(image, pattern.DwellTime);
            output.Push(image, new Rendario.Common.gen.Metadata.Metadata());
        }
    }

    public interface IStemDetectorSegment
    {
        string Name { get; }
        double GetGain();
        void SetGain(double value);
        double GetOffset();
        void SetOffset(double value);
    }

    public interface IStemDetectorSegmentContext
    {
        bool IsEnabled { get; }
        void Enable();
        void Disable();
        IStemDetectorSegment Segment { get; }
    }

    public interface IMultiSegmentStemDetectorContext : IStemDetectorContext
    {
        IEnumerable SegmentContexts { get; }
    }

    public interface IMultiSegmentStemDetector : IStemDetector
    {
        IEnumerable Segments { get; }
        IMultiSegmentStemDetectorContext CreateMultiSegmentContext();
    }

    public sealed class StemDetectorSegment : IStemDetectorSegment
    {
        private double gain = 1, offset;
        public StemDetectorSegment(string name) { Name = name; }
        public string Name { get; }
        public double GetGain() => gain;
        public void SetGain(double value) => gain = value;
        public double GetOffset() => offset;
        public void SetOffset(double value) => offset = value;
    }

    public sealed class StemDetectorSegmentContext : IStemDetectorSegmentContext
    {
        public StemDetectorSegmentContext(IStemDetectorSegment segment) { Segment = segment; }
        public bool IsEnabled { get; private set; } = true;
        public void Enable() => IsEnabled = true;
        public void Disable() => IsEnabled = false;
        public IStemDetectorSegment Segment { get; }
    }

    /// <summary>
    /// A simulated segmented detector (four segments A to D): each segment sees a quarter of the scattered signal;
    /// a frame is the sum over the enabled segments of their quarter times gain plus offset.
    /// </summary>
    public sealed class SimulatedMultiSegmentStemDetector : IMultiSegmentStemDetector
    {
        private readonly List<StemDetectorSegment> segments = new[] { "A", "B", "C", "D" }.Select(n => new StemDetectorSegment(n)).ToList();

        public SimulatedMultiSegmentStemDetector(string name) { Name = name; }
        public string Name { get; }
        public bool IsAvailable() => true;
        public void Enable() { }
        public IEnumerable Segments => segments;
        public IStemDetectorContext CreateContext() => CreateMultiSegmentContext();
        public IMultiSegmentStemDetectorContext CreateMultiSegmentContext() => new Context(segments);

        private sealed class Context : IMultiSegmentStemDetectorContext
        {
            private readonly PipelineSourceClass output = new PipelineSourceClass();
            private readonly List<StemDetectorSegmentContext> segmentContexts;

            public Context(IEnumerable<StemDetectorSegment> segments) { segmentContexts = segments.Select(x => new StemDetectorSegmentContext(x)).ToList(); }
            public StemDetectorBitDepth BitDepth { get; set; } = StemDetectorBitDepth.e16BitStemDetectorBitDepth;
            public IPipelineSource Output => output;
            public IEnumerable SegmentContexts => segmentContexts;

            public void RenderFrame(Rendario.Imaging.gen.Scanning.IRasterScan pattern)
            {
                var bits = BitDepth == StemDetectorBitDepth.e8BitStemDetectorBitDepth ? 8 : 16;
                var signal = new Rendario.Imaging.RawImage(new Rendario.Imaging.RawImage.DescriptorData(pattern.Size.width, pattern.Size.height, 16, Rendario.Imaging.RawImage.Encoding.UNSIGNED), Rendario.Imaging.RawImage.Access.WRITE);
                MicroscopeStub.SimulatedSpecimen.RenderScan(signal, pattern.DwellTime);
                var image = new Rendario.Imaging.RawImage(new Rendario.Imaging.RawImage.DescriptorData(pattern.Size.width, pattern.Size.height, bits, Rendario.Imaging.RawImage.Encoding.UNSIGNED), Rendario.Imaging.RawImage.Access.WRITE);
                var enabled = segmentContexts.Where(c => c.IsEnabled).Select(c => c.Segment).ToList();
                for (var y = 0; y < pattern.Size.height; y++)
                    for (var x = 0; x < pattern.Size.width; x++)
                        image.SetValue(x, y, enabled.Sum(seg => signal.GetValue(x, y) / 4 * seg.GetGain() + seg.GetOffset()));
                output.Push(image, new Rendario.Common.gen.Metadata.Metadata());
            }
        }
    }
}

namespace IomAcquisitionScanRCW
{
    public interface IScan
    {
        Size2DInt[] SupportedResolutions { get; }
        RangeFloat DwellTimeRange { get; }
        Rendario.Imaging.gen.Scanning.IScanTask CreateTask();
    }

    /// <summary>The simulated scan generator.</summary>
    public sealed class SimulatedScan : IScan
    {
        public Size2DInt[] SupportedResolutions { get; } =
        {
            new Size2DIntClass { width = 512, height = 512 },
            new Size2DIntClass { width = 1024, height = 1024 },
            new Size2DIntClass { width = 2048, height = 2048 },
        };

        public RangeFloat DwellTimeRange { get; } = new RangeFloatClass { begin = 1e-7, end = 1e-3 };
        public Rendario.Imaging.gen.Scanning.IScanTask CreateTask() => new Rendario.Imaging.gen.Scanning.SimulatedScanTask();
    }
}

namespace IomAcquisitionEdxRCW
{
    public interface IEdxStopCriterion { }

    public interface IEdxDetectorContext
    {
        int GetBinCount();
        void SetBinCount(int value);
        double GetDispersion();
        void SetDispersion(double value);
        double GetShapingTime();
        void SetShapingTime(double value);
        double GetOffset();
        IPipelineSource Output { get; }
        IEnumerable SegmentContexts { get; }
    }

    /// <summary>Identification of a detector: its commercial name.</summary>
    public interface IDetectorIdentification
    {
        string CommercialName { get; }
    }

    public interface IEdxTask2
    {
        void Start();
        void Stop();
        void Wait();
    }

    public interface IEdxDetectorContextCollection
    {
        void Add(IEdxDetectorContext context);
    }

    public interface IEdxDetector2
    {
        string Name { get; }
        bool IsAvailable();
        bool IsEnabled();
        bool IsRetractable();
        void Enable();
        void Disable();
        void Insert();
        void Retract();
        IomAcquisitionCoreRCW.DetectorInsertionState GetInsertionState();
        double[] Dispersions { get; }
        double[] ShapingTimes { get; }
        object Shutter { get; }
        object Protector { get; }
        IEdxDetectorContext CreateContext();
        IEdxTask2 CreateTask();
    }

    public interface ISuperXGunLensIntensityLimiter
    {
        bool IsEnabled { get; }
        void Enable();
        void Disable();
    }

    public interface ISuperXProtector
    {
        object GunLensIntensityLimiter { get; }
    }

    public interface ISuperXDetector : IEdxDetector2 { }

    /// <summary>
    /// A simulated Super-X EDX detector: retractable, enabled or not, with its dispersions and shaping times and the
    /// contexts it made (bin count, dispersion, shaping time; the offset follows from the dispersion); a task runs
    /// only on the inserted, enabled detector and acquires one spectrum into each of its contexts.
    /// </summary>
    public sealed class SimulatedEdxDetector : ISuperXDetector, IDetectorIdentification
    {
        /// <summary>The channel of zero energy: the offset of a context is minus this many channels of its dispersion.</summary>
        private const int ZeroChannel = 20;

        /// <summary>The lines of the simulated specimen (corundum): energy in eV and counts of a spectrum.</summary>
        private static readonly (double Energy, double Counts)[] Lines = { (525, 6000), (1487, 10000) };

        private IomAcquisitionCoreRCW.DetectorInsertionState insertion = IomAcquisitionCoreRCW.DetectorInsertionState.eRetracted;
        private bool enabled;
        private readonly List<Context> contexts = new List<Context>();

        public SimulatedEdxDetector(string name, string commercialName) { Name = name; CommercialName = commercialName; }
        public string Name { get; }
        public string CommercialName { get; }
        public int SpectraAcquired { get; private set; }
        public bool IsAvailable() => true;
        public bool IsEnabled() => enabled;
        public bool IsRetractable() => true;
        public void Enable() => enabled = true;
        public void Disable() => enabled = false;
        public void Insert() => insertion = IomAcquisitionCoreRCW.DetectorInsertionState.eInserted;
        public void Retract() => insertion = IomAcquisitionCoreRCW.DetectorInsertionState.eRetracted;
        public IomAcquisitionCoreRCW.DetectorInsertionState GetInsertionState() => insertion;
        public double[] Dispersions { get; } = { 5, 10, 20 };
        public double[] ShapingTimes { get; } = { 0.5e-6, 1e-6, 2e-6 };
        public object Shutter => null;
        public object Protector => null;
        public IEdxDetectorContext CreateContext()
        {
            var context = new Context(this);
            contexts.Add(context);
            return context;
        }

        public IEdxTask2 CreateTask() => new Task(this);

        private sealed class Context : IEdxDetectorContext
        {
            private readonly SimulatedEdxDetector detector;
            private readonly PipelineSourceClass output = new PipelineSourceClass();
            private int binCount = 2048;
            private double dispersion;
            private double shapingTime;

            public Context(SimulatedEdxDetector detector)
            {
                this.detector = detector;
                dispersion = detector.Dispersions[0];
                shapingTime = detector.ShapingTimes[0];
            }

            public int GetBinCount() => binCount;

            public void SetBinCount(int value)
            {
                if (value <= 0) throw new ArgumentOutOfRangeException(nameof(value), value, "The bin count must be positive.");
                binCount = value;
            }

            public double GetDispersion() => dispersion;

            public void SetDispersion(double value)
            {
                if (!detector.Dispersions.Contains(value)) throw new ArgumentException($"Dispersion {value} is not one of {string.Join(", ", detector.Dispersions)}.");
                dispersion = value;
            }

            public double GetShapingTime() => shapingTime;

            public void SetShapingTime(double value)
            {
                if (!detector.ShapingTimes.Contains(value)) throw new ArgumentException($"Shaping time {value} is not one of {string.Join(", ", detector.ShapingTimes)}.");
                shapingTime = value;
            }

            public double GetOffset() => -ZeroChannel * dispersion;
            public IPipelineSource Output => output;
            public IEnumerable SegmentContexts => Enumerable.Empty<object>();

            /// <summary>One spectrum (one row of BinCount channels): each line a Gaussian peak, narrower the longer the shaping time.</summary>
            public void Acquire()
            {
                var sigma = 55 * Math.Sqrt(1e-6 / shapingTime);
                var spectrum = new Rendario.Imaging.RawImage(new Rendario.Imaging.RawImage.DescriptorData(binCount, 1, 32, Rendario.Imaging.RawImage.Encoding.FLOAT), Rendario.Imaging.RawImage.Access.WRITE);
                for (var channel = 0; channel < binCount; channel++)
                {
                    var energy = GetOffset() + (channel + 0.5) * dispersion;
                    spectrum.SetValue(channel, 0, Math.Round(Lines.Sum(line => line.Counts * dispersion / (sigma * Math.Sqrt(2 * Math.PI)) * Math.Exp(-Math.Pow(energy - line.Energy, 2) / (2 * sigma * sigma)))));
                }
                output.Push(spectrum, new Rendario.Common.gen.Metadata.Metadata());
            }
        }

        private sealed class Task : IEdxTask2
        {
            private readonly SimulatedEdxDetector detector;
            public Task(SimulatedEdxDetector detector) { this.detector = detector; }

            public void Start()
            {
                if (detector.insertion != IomAcquisitionCoreRCW.DetectorInsertionState.eInserted || !detector.enabled)
                    throw new InvalidOperationException($"{detector.Name} is not inserted and enabled.");
                foreach (var context in detector.contexts) context.Acquire();
                detector.SpectraAcquired++;
            }

            public void Stop() { }
            public void Wait() { }
        }
    }
}

namespace IomEnergyFilterRCW
{
    using Rendario.Common.gen;

    public enum EnergyFilterMode { EnergyFilterMode_Off, EnergyFilterMode_Imaging, EnergyFilterMode_Spectroscopy }


    public class EnergyFilterDriftTubeSetting
    {
        public string Name { get; set; }
        public double Value { get; set; }
    }

    public class ZeroLossPeakCalibration { public double Value { get; set; } }

    public interface IEnergyFilterAperture { string Name { get; } }

    public interface IEnergyFilterSlit
    {
        bool IsAvailable();
        bool IsInserted();
        void Insert();
        void Retract();
        double Width { get; set; }
        RangeFloat WidthRange { get; }
    }

    public interface IEnergyFilter
    {
        string Name { get; }
        bool IsAvailable();
        EnergyFilterMode Mode { get; set; }
        IEnumerable SupportedModes { get; }
        EnergyFilterDriftTubeSetting ActiveDriftTubeSetting { get; set; }
        ICollection DriftTubeSettings { get; }
        ZeroLossPeakCalibration ZeroLossPeakCalibration { get; }
        double HighTensionEnergyShift { get; set; }
        RangeFloat HighTensionEnergyShiftRange { get; }
        double PrismEnergyShift { get; set; }
        RangeFloat PrismEnergyShiftRange { get; }
        IEnergyFilterSlit Slit { get; }
        IEnergyFilterAperture Aperture { get; set; }
        IEnumerable SupportedApertures { get; }
    }

    public interface IEnergyFilter4 : IEnergyFilter { }

    public sealed class EnergyFilterAperture : IEnergyFilterAperture { public string Name { get; set; } }

    public sealed class EnergyFilterSlit : IEnergyFilterSlit
    {
        private bool inserted;
        private double width = 10;
        public bool IsAvailable() => true;
        public bool IsInserted() => inserted;
        public void Insert() => inserted = true;
        public void Retract() => inserted = false;
        public RangeFloat WidthRange { get; } = new RangeFloatClass { begin = 1, end = 100 };

        /// <summary>Slit width in eV, within its range.</summary>
        public double Width
        {
            get => width;
            set => width = value >= WidthRange.begin && value <= WidthRange.end ? value : throw new ArgumentOutOfRangeException(nameof(Width), value, "Slit width outside its range.");
        }
    }

    /// <summary>A simulated imaging filter: mode, slit, energy shifts, drift tube settings and entrance apertures.</summary>
    public sealed class SimulatedEnergyFilter : IEnergyFilter4
    {
        private static readonly EnergyFilterAperture[] Apertures = { new EnergyFilterAperture { Name = "2.5 mm" }, new EnergyFilterAperture { Name = "5 mm" } };

        public SimulatedEnergyFilter()
        {
            Aperture = Apertures[0];
            ActiveDriftTubeSetting = (EnergyFilterDriftTubeSetting)DriftTubeSettings.Cast<object>().First();
        }

        public string Name => "Selectris X";
        public bool IsAvailable() => true;
        public EnergyFilterMode Mode { get; set; } = EnergyFilterMode.EnergyFilterMode_Off;
        public IEnumerable SupportedModes { get; } = new List<EnergyFilterMode> { EnergyFilterMode.EnergyFilterMode_Off, EnergyFilterMode.EnergyFilterMode_Imaging, EnergyFilterMode.EnergyFilterMode_Spectroscopy };
        public EnergyFilterDriftTubeSetting ActiveDriftTubeSetting { get; set; }
        public ICollection DriftTubeSettings { get; } = new List<EnergyFilterDriftTubeSetting> { new EnergyFilterDriftTubeSetting { Name = "Drift tube", Value = 0 } };
        public ZeroLossPeakCalibration ZeroLossPeakCalibration { get; } = new ZeroLossPeakCalibration();
        public double HighTensionEnergyShift { get; set; }
        public RangeFloat HighTensionEnergyShiftRange { get; } = new RangeFloatClass { begin = -1000, end = 1000 };
        public double PrismEnergyShift { get; set; }
        public RangeFloat PrismEnergyShiftRange { get; } = new RangeFloatClass { begin = -100, end = 100 };
        public IEnergyFilterSlit Slit { get; } = new EnergyFilterSlit();
        public IEnergyFilterAperture Aperture { get; set; }
        public IEnumerable SupportedApertures => Apertures;
    }
}

namespace IomLegacyRCW
{
    /// <summary>A camera as the legacy camera list of the server offers it.</summary>
    public interface ICameraDetector
    {
        string Name { get; }
    }
}
