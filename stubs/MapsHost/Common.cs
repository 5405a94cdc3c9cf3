// Stand-ins for the host libraries Maps.Logging (Log), Maps.Common.Utils (DataContractSerializer helper) and
// Maps.Common.Services (the static MapsServices locator the host fills).
using System;
using System.Collections.Generic;
using System.IO;

namespace Maps.Logging
{
    /// <summary>The host's log: writes to standard error and keeps the lines.</summary>
    public static class Log
    {
        public static List<string> Lines { get; } = new List<string>();

        public static void Write(string message) => Add("INFO", message);
        public static void Info(string message) => Add("INFO", message);
        public static void Error(string message, Exception exception = null) =>
            Add("ERROR", exception == null ? message : message + ": " + exception.Message);
        public static void WriteException(string message, Exception exception) => Error(message, exception);

        private static void Add(string level, string message)
        {
            var line = level + " " + message;
            Lines.Add(line);
            Console.Error.WriteLine(line);
        }
    }
}

namespace Maps.Common.Utils
{
    public static class DataContractSerializer
    {
        public static T Deserialize<T>(Stream stream)
        {
            return (T)new System.Runtime.Serialization.DataContractSerializer(typeof(T)).ReadObject(stream);
        }

        public static void Serialize<T>(T value, Stream stream)
        {
            new System.Runtime.Serialization.DataContractSerializer(typeof(T)).WriteObject(stream, value);
        }
    }
}

namespace Maps.Common.Services
{
    /// <summary>The host's static service locator; the host sets the resolver when it starts.</summary>
    public static class MapsServices
    {
        public static Func<Type, object> Resolver { get; set; }

        public static T GetService<T>() where T : class
        {
            return Resolver?.Invoke(typeof(T)) as T;
        }
    }
}
