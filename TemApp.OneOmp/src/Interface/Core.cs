// The OMP interface layer: the instrument entry points and value types shared by the instrument code (026) and its users (008, 015).
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using Core.Shared.Utilities.Interfaces;
using Rendario.Applications.Common.Omp.Interface.Interface;
using Rendario.Applications.Common.Types;

namespace Rendario
{
    /// <summary>Event arguments that carry one value.</summary>
    public class EventArgs<T> : System.EventArgs
    {
        /// <summary>
        /// Data is fixed at construction; a single generic type serves any event that carries one
        /// value.
        /// </summary>
        public EventArgs(T data) { Data = data; }
        public T Data { get; }
    }
}

namespace Rendario.Applications.Common.Logging
{
    /// <summary>
    /// Each severity has three overloads. Choose carefully: a call with two string arguments binds
    /// to the (context, message, args) overload, because string is more specific than object. With
    /// Information("x={0}", "v"), "x={0}" is therefore taken as the context and "v" as the message.
    /// </summary>
    public interface ILogChannel
    {
        void Information(string message);
        void Warning(string message);
        void Error(string message);

        /// <summary>A message formatted with the arguments.</summary>
        void Information(string format, object arg0, params object[] args);
        /// <summary>
        /// The required arg0 is what separates this formatting overload from the plain
        /// Warning(string).
        /// </summary>
        void Warning(string format, object arg0, params object[] args);
        void Error(string format, object arg0, params object[] args);

        /// <summary>A message about a member (context), formatted with the arguments when there are any.</summary>
        void Information(string context, string message, params object[] args);
        void Warning(string context, string message, params object[] args);
        void Error(string context, string message, params object[] args);
    }

    /// <summary>
    /// Three channels for three audiences; each one writes with its own prefix.
    /// </summary>
    public interface ILogMessage
    {
        ILogChannel Developer1 { get; }
        ILogChannel Developer2 { get; }
        ILogChannel Notification { get; }
    }

    /// <summary>Writes log lines of one originator and source type to the trace listeners.</summary>
    public sealed class LogMessage : ILogMessage
    {
        /// <summary>
        /// The prefix is fixed at construction; every line written is the prefix, a space, then the
        /// message.
        /// </summary>
        private sealed class Channel : ILogChannel
        {
            private readonly string prefix;
            public Channel(string prefix) { this.prefix = prefix; }
            public void Information(string message) => Trace.TraceInformation($"{prefix} {message}");
            public void Warning(string message) => Trace.TraceWarning($"{prefix} {message}");
            public void Error(string message) => Trace.TraceError($"{prefix} {message}");
            /// <summary>
            /// Writes "context: message"; the message is formatted only when args holds something.
            /// </summary>
            public void Information(string context, string message, params object[] args) => Information($"{context}: {Format(message, args)}");
            public void Warning(string context, string message, params object[] args) => Warning($"{context}: {Format(message, args)}");
            public void Error(string context, string message, params object[] args) => Error($"{context}: {Format(message, args)}");
            /// <summary>
            /// arg0 is put in front of args so string.Format sees one array, with arg0 as {0}.
            /// </summary>
            public void Information(string format, object arg0, params object[] args) => Information(Format(format, Prepend(arg0, args)));
            public void Warning(string format, object arg0, params object[] args) => Warning(Format(format, Prepend(arg0, args)));
            public void Error(string format, object arg0, params object[] args) => Error(Format(format, Prepend(arg0, args)));
            private static object[] Prepend(object arg0, object[] args)
            {
                // A null args still yields a one-element array holding arg0: arg0 = 1, args = [2,
                // 3] gives [1, 2, 3]; args = null gives [1].
                var all = new object[(args?.Length ?? 0) + 1];
                all[0] = arg0;
                args?.CopyTo(all, 1);
                return all;
            }
            /// <summary>
            /// With no args the message is returned untouched, so braces in a plain message are
            /// never parsed. With args, string.Format throws FormatException if a placeholder index
            /// has no argument.
            /// </summary>
            private static string Format(string message, object[] args) => args == null || args.Length == 0 ? message : string.Format(message, args);
        }

        /// <summary>
        /// A null source leaves the name empty. Example: originator "X" and typeof(Foo) give
        /// Developer1 the prefix "[X] [Dev1] Foo:".
        /// </summary>
        public LogMessage(string originator, Type source)
        {
            Developer1 = new Channel($"[{originator}] [Dev1] {source?.Name}:");
            Developer2 = new Channel($"[{originator}] [Dev2] {source?.Name}:");
            Notification = new Channel($"[{originator}] [Notification] {source?.Name}:");
        }

        public ILogChannel Developer1 { get; }
        public ILogChannel Developer2 { get; }
        public ILogChannel Notification { get; }
    }
}

namespace Rendario.Applications.Common.Types
{
    /// <summary>
    /// Holds two bounds; the constructor does not compare or reorder them. ToString of (1, 5) gives
    /// "[1, 5]".
    /// </summary>
    public class RangeData<T>
    {
        public RangeData(T minimum, T maximum) { Minimum = minimum; Maximum = maximum; }
        public T Minimum { get; }
        public T Maximum { get; }
        public override string ToString() => $"[{Minimum}, {Maximum}]";
    }

    public interface IVector
    {
        double X { get; set; }
        double Y { get; set; }
    }

    /// <summary>
    /// Mutable reference type; the parameterless constructor leaves X and Y at 0.
    /// </summary>
    public class Vector : IVector
    {
        public Vector() { }
        public Vector(double x, double y) { X = x; Y = y; }
        public double X { get; set; }
        public double Y { get; set; }
        public override string ToString() => $"({X}, {Y})";
    }

    /// <summary>
    /// A named list type only; it adds no members to List&lt;Vector&gt;.
    /// </summary>
    public class VectorCollection : List<Vector> { }
}

namespace Rendario.Types
{
    /// <summary>
    /// A mutable struct: setting X on a copy, such as a value read from a property, does not change
    /// the original.
    /// </summary>
    public struct PointD
    {
        public PointD(double x, double y) { X = x; Y = y; }
        public double X { get; set; }
        public double Y { get; set; }
        public override string ToString() => $"({X}, {Y})";
    }
}

namespace Rendario.SharedObjects
{
    /// <summary>A stage position: X, Y, Z in meters, A (alpha) and B (beta) tilt in radians.</summary>
    public class StagePosition
    {
        public StagePosition() { }
        public StagePosition(double x, double y, double z, double a, double b) { X = x; Y = y; Z = z; A = a; B = b; }
        /// <summary>
        /// Positions given without tilt get A and B equal to 0.
        /// </summary>
        public StagePosition(double x, double y, double z) : this(x, y, z, 0, 0) { }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public double A { get; set; }
        public double B { get; set; }
        public override string ToString() => $"X={X} Y={Y} Z={Z} A={A} B={B}";
    }
}

namespace Rendario.Applications.Common.Omp.Interface
{
    /// <summary>
    /// The common base of the subsystem exceptions, so catching OmpException catches all of them.
    /// </summary>
    public class OmpException : Exception
    {
        public OmpException(string message) : base(message) { }
        public OmpException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>
    /// Per-axis values for the same five axes as StagePosition, with no unit or range checks.
    /// </summary>
    public class StageVelocity
    {
        public StageVelocity() { }
        public StageVelocity(double x, double y, double z, double a, double b) { X = x; Y = y; Z = z; A = a; B = b; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public double A { get; set; }
        public double B { get; set; }
    }

    public interface IResolution
    {
        double X { get; set; }
        double Y { get; set; }
    }

    public class Resolution : IResolution
    {
        public Resolution(double x, double y) { X = x; Y = y; }
        public double X { get; set; }
        public double Y { get; set; }
        public override string ToString() => $"{X}x{Y}";
        /// <summary>Resolutions are values: 2x2 equals 2x2 (a binning is looked up among the supported ones).</summary>
        public override bool Equals(object obj) => obj is IResolution r && r.X == X && r.Y == Y;
        /// <summary>
        /// Multiplication binds before XOR, so this is (hash of X * 397) ^ hash of Y; equal X and Y
        /// give equal hashes, as Equals requires.
        /// </summary>
        public override int GetHashCode() => X.GetHashCode() * 397 ^ Y.GetHashCode();
    }

    /// <summary>The settings of the instrument layer, read from the application configuration.</summary>
    public interface IOmpConfiguration
    {
        double BeamBlankerUnblankSettingTime { get; set; }
        string BioQuantumCameraDetectorRootStoragePath { get; set; }
        double FalconStorageServerConnectionTimeout { get; set; }
        /// <summary>
        /// Persists the current values; OmpConfigurationBase leaves this empty.
        /// </summary>
        void Save();
    }


    /// <summary>Holds the instrument the application works with.</summary>
    public static class OmpFactory
    {
        /// <summary>
        /// Raised with a null sender each time Instrument is read while no instrument is set; a
        /// handler is expected to call SetInstrument.
        /// </summary>
        public static event EventHandler InstrumentRequested;

        private static IInstrument instrument;

        public static IInstrument Instrument
        {
            get
            {
                // If no handler sets an instrument, the getter returns null, and the event fires
                // again on the next read.
                if (instrument == null) InstrumentRequested?.Invoke(null, System.EventArgs.Empty);
                return instrument;
            }
        }

        /// <summary>
        /// Passing null clears the instrument, so the next read raises InstrumentRequested again.
        /// </summary>
        public static void SetInstrument(IInstrument value) => instrument = value;
    }


    /// <summary>The root of the instrument: its configuration and subsystems.</summary>
    public interface IInstrument
    {
        TemApp.OneOmp.Interfaces.IConfiguration Configuration { get; }
        IOmpConfiguration OmpConfiguration { get; }
        IDetectors Detectors { get; }
        IAutoloader AutoLoader { get; }
        ITemperatureControl TemperatureControl { get; }
        IColumn Column { get; }
        IColumnAlignments ColumnAlignments { get; }
        IAcquisition Acquisition { get; }
        IMetadataConverterHelper MetadataConverterHelper { get; }
        IScan Scan { get; }
        IVacuum Vacuum { get; }
        IScreen Screen { get; }
        IDongle Dongle { get; }
        ICmosProtector CmosProtector { get; }
        IIntegratedVibrationIsolationSystem IntegratedVibrationIsolationSystem { get; }
        bool IsOffline { get; }
        InstrumentMode Mode { get; set; }
        IHealthMonitoring GetHealthMonitoring(string publisherName);
        IHealthMonitoringParameters GetHealthMonitoringParameters(string publisherName);
    }

    public interface IDongle
    {
        bool IsFactoryDonglePresent();
        bool IsServiceDonglePresent();
    }
}

namespace Rendario.Applications.Common.Omp.Interface
{
    /// <summary>An acquired image with its metadata, the image set it belongs to and its dose.</summary>
    public class RawImageResult : IRawImageResult
    {
        /// <summary>
        /// Every value is stored as passed; nothing is checked for null.
        /// </summary>
        public RawImageResult(Rendario.Imaging.RawImage rawImage, IRawImageSet rawImageSet, Rendario.Common.gen.Metadata.IMetadata rawMetadata,
            IMetadataConverterHelper metadataConverterHelper, object acquisitionSettings)
        {
            RawImage = rawImage;
            RawImageSet = rawImageSet;
            RawMetadata = rawMetadata;
            MetadataConverterHelper = metadataConverterHelper;
            AcquisitionSettings = acquisitionSettings;
        }

        /// <summary>
        /// RawImage and RawImageSet can be replaced after construction; the metadata, helper and
        /// settings are fixed.
        /// </summary>
        public Rendario.Imaging.RawImage RawImage { get; set; }
        public IRawImageSet RawImageSet { get; set; }
        public Rendario.Common.gen.Metadata.IMetadata RawMetadata { get; }
        public IMetadataConverterHelper MetadataConverterHelper { get; }
        public object AcquisitionSettings { get; }
        /// <summary>
        /// Not set by the constructor, so it stays null until someone assigns a dose.
        /// </summary>
        public double? Dose { get; set; }
    }
}

namespace Rendario.Applications.Common.Omp.Base
{
    using System.Configuration;
    using Rendario.Applications.Common.Omp.Interface;

    /// <summary>
    /// The property initializers read AppSettings once, when an instance is built; later changes to
    /// the configuration are not seen by that instance.
    /// </summary>
    public class OmpConfigurationBase : IOmpConfiguration
    {
        public double BeamBlankerUnblankSettingTime { get; set; } = ReadDouble(nameof(BeamBlankerUnblankSettingTime), 0.0);
        /// <summary>
        /// A missing key gives an empty string, never null.
        /// </summary>
        public string BioQuantumCameraDetectorRootStoragePath { get; set; } = ConfigurationManager.AppSettings[nameof(BioQuantumCameraDetectorRootStoragePath)] ?? string.Empty;
        public double FalconStorageServerConnectionTimeout { get; set; } = ReadDouble(nameof(FalconStorageServerConnectionTimeout), 30.0);

        /// <summary>
        /// Parses with the invariant culture, so "1.5" reads as 1.5 on any machine. "1,5", an empty
        /// value or a missing key (null) makes TryParse fail, and the default is used, e.g. 30.0
        /// for FalconStorageServerConnectionTimeout.
        /// </summary>
        private static double ReadDouble(string key, double defaultValue)
            => double.TryParse(ConfigurationManager.AppSettings[key], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : defaultValue;

        /// <summary>
        /// Virtual so a derived class can persist; here nothing is written.
        /// </summary>
        public virtual void Save() { }
    }
}
