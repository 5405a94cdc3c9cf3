// Stands in for platform services the instrument layer reports to: error notifications (UEC), the health monitor
// with its inspectable parameters, the Flucam client handle and the camera storage server client. Each keeps what it
// is told in memory, so a caller (and a test) can read it back.
using System;
using System.Collections.Generic;

namespace Rendario.Uec
{
    public static class NotificationContextTEMAPPCOMMON
    {
        public enum DevInstances { TEMAPP_COMMON }
        public enum DevErrorCodes { HW_ERROR }
    }
}

namespace Rendario.Applications.Common.Uec
{
    public static class UecNotificationService
    {
        public static List<(string Instance, string ErrorCode, string Message)> Posted { get; } = new List<(string, string, string)>();

        public static void PostNotification(Enum instance, Enum errorCode, string message)
        {
            lock (Posted) Posted.Add((instance.ToString(), errorCode.ToString(), message));
        }
    }
}

namespace Rendario.Infra.InspectableData
{
    /// <summary>Publishes inspectable parameters of a publisher while monitoring runs; Monitored lists the publishers whose monitoring runs.</summary>
    public sealed class HealthMonitor : IDisposable
    {
        public static Dictionary<string, object> Published { get; } = new Dictionary<string, object>();
        public static HashSet<string> Monitored { get; } = new HashSet<string>();
        public string Publisher { get; private set; }
        public bool Running { get; private set; }

        public void StartMonitor(string publisherName)
        {
            Publisher = publisherName;
            Running = true;
            lock (Monitored) Monitored.Add(publisherName);
        }

        public void StopMonitor()
        {
            Running = false;
            if (Publisher != null) lock (Monitored) Monitored.Remove(Publisher);
        }

        public void Dispose() => StopMonitor();
    }

    public abstract class InspectableParameter<T>
    {
        private T value;

        protected InspectableParameter(string publisher, string name, T value)
        {
            Publisher = publisher;
            Name = name;
            Value = value;
        }

        public string Publisher { get; }
        public string Name { get; }

        public T Value
        {
            get => value;
            set
            {
                this.value = value;
                lock (HealthMonitor.Published) HealthMonitor.Published[$"{Publisher}/{Name}"] = value;
            }
        }
    }

    public sealed class InspectableParameterBool : InspectableParameter<bool> { public InspectableParameterBool(string publisher, string name, bool value) : base(publisher, name, value) { } }
    public sealed class InspectableParameterDouble : InspectableParameter<double> { public InspectableParameterDouble(string publisher, string name, double value) : base(publisher, name, value) { } }
    public sealed class InspectableParameterLong : InspectableParameter<long> { public InspectableParameterLong(string publisher, string name, long value) : base(publisher, name, value) { } }
}

namespace FlucamClientCLRWrapper
{
    /// <summary>A handle to the Flucam client: handed out while the simulated microscope is configured with a Flucam.</summary>
    public sealed class ManagedFlucamHandle : IDisposable
    {
        public static ManagedFlucamHandle GetHandle() => MicroscopeStub.SimulatedMicroscope.Current.FluCamAvailable ? new ManagedFlucamHandle() : null;
        public void Dispose() { }
    }
}

namespace StorageServerWrapper.Shared.Interfaces
{
    public interface IStorageServerClient
    {
        bool IsConnected { get; }
        bool Connect(TimeSpan timeout);
        void Disconnect();
        bool SanityCheckConnection();
        ulong GetAvailableStorageSpace();
        void ScheduleJob(string acquisitionId, string cameraName, string fileName);
    }

    public interface IStorageServerFactory
    {
        string StorageRoot { get; }
    }
}

namespace StorageServerWrapper.Shared
{
    using StorageServerWrapper.Shared.Interfaces;

    /// <summary>The storage server of the cameras, reached here as a folder of this machine (appSetting "StorageServerRoot").</summary>
    public sealed class StorageServerFactoryMultiCamera : IStorageServerFactory
    {
        public string StorageRoot { get; } = System.Configuration.ConfigurationManager.AppSettings["StorageServerRoot"]
                                             ?? System.IO.Path.Combine(System.IO.Path.GetTempPath(), "StorageServer");
    }

    public sealed class StorageServerClientMultiCamera : IStorageServerClient
    {
        private readonly IStorageServerFactory factory;

        public StorageServerClientMultiCamera(IStorageServerFactory factory, string cameraName)
        {
            this.factory = factory;
            CameraName = cameraName;
        }

        public string CameraName { get; }
        public bool IsConnected { get; private set; }
        public List<(string AcquisitionId, string CameraName, string FileName)> Jobs { get; } = new List<(string, string, string)>();

        public bool Connect(TimeSpan timeout)
        {
            System.IO.Directory.CreateDirectory(factory.StorageRoot);
            return IsConnected = true;
        }

        public void Disconnect() => IsConnected = false;
        public bool SanityCheckConnection() => IsConnected && System.IO.Directory.Exists(factory.StorageRoot);

        public ulong GetAvailableStorageSpace()
            => (ulong)new System.IO.DriveInfo(System.IO.Path.GetPathRoot(System.IO.Path.GetFullPath(factory.StorageRoot))).AvailableFreeSpace;

        public void ScheduleJob(string acquisitionId, string cameraName, string fileName)
        {
            if (!IsConnected) throw new InvalidOperationException("Not connected to the storage server.");
            Jobs.Add((acquisitionId, cameraName, fileName));
        }
    }
}
