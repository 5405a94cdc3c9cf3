using System.Globalization;

namespace Rendario.Applications.Common.Logging
{
    /// <summary>
    /// The log calls of the autofunctions name the calling method and give a format with its
    /// arguments; they are written as one line "method: text".
    /// </summary>
    public static class LogChannelExtensions
    {
        public static void Information(this ILogChannel channel, string method, string format, params object[] args)
        {
            channel.Information(method + ": " + Format(format, args));
        }

        public static void Warning(this ILogChannel channel, string method, string format, params object[] args)
        {
            channel.Warning(method + ": " + Format(format, args));
        }

        private static string Format(string format, object[] args)
        {
            return args == null || args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args);
        }
    }
}
