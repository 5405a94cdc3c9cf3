using System;
using System.Security.Principal;

namespace Core.Shared.Utilities
{
    public static class Constants
    {
        /// <summary>
        /// The binding type. This defaults to HTTP.
        /// </summary>
        private const string Binding = "http";
        /// <summary>
        /// TimerBase.Start rejects any interval shorter than this, so 20 ms is the fastest a timer
        /// can tick.
        /// </summary>
        private const int MinimumTimerIntervalInMilliseconds = 20;
        public static TimeSpan MinimumTimerInterval { get; } = TimeSpan.FromMilliseconds(MinimumTimerIntervalInMilliseconds);
        public static string LogHeader { get; } = "Date, Time, Originator, ClassName, Severity, ProcessId, ThreadId, Message";
        public static string LogOriginator { get; } = "Shared.Utilities";

        public static string RunAsService { get; } = "RunAsService";
        public static string LaunchDebugger { get; } = "LaunchDebugger";
        public static string HostConfigDir { get; } = "HostConfigDir";
        public static string DMPConfigDir { get; } = "DMPConfigDir";

        public static string NotAvailable { get; } = "<not available>";
        public static string Unknown { get; } = "<unknown>";
        public static string Offline { get; } = "<offline>";

        public static string LocalHost { get; } = "localhost";

        /// <summary>
        /// Gets url of the service that is running on the specified
        /// IP address and listening on the specified port.
        /// </summary>
        /// <param name="ipAddressOrHostName">The IP address or host name of the host running the service (localhost/0.0.0.0/127.0.0.1/host name)</param>
        /// <param name="portNumber">The port number that is configured to listen to.</param>
        /// <returns>The url of the service</returns>
        public static string GetServiceURL(string ipAddressOrHostName, uint portNumber)
        {
            return String.Format(@"{0}://{1}:{2}", Binding, ipAddressOrHostName, portNumber);
        }

        public static string ContentDisposition { get; } = "Content-Disposition";
        public static string ContentType { get; } = "Content-Type";
    }
}
