using System;
using System.Linq;
using System.Reflection;

namespace Host
{
    /// <summary>Marks a static method <c>int M(string[] args)</c> as the job run by <c>host VERB args...</c>.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class VerbAttribute : Attribute
    {
        public VerbAttribute(string name, string usage) { Name = name; Usage = usage; }
        public string Name { get; }
        public string Usage { get; }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            var verbs = typeof(Program).Assembly.GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Select(m => new { Method = m, Verb = m.GetCustomAttribute<VerbAttribute>() })
                .Where(v => v.Verb != null)
                .ToDictionary(v => v.Verb.Name, StringComparer.OrdinalIgnoreCase);
            if (args.Length == 0 || !verbs.TryGetValue(args[0], out var verb))
            {
                Console.WriteLine("usage: host VERB [ARGS...]");
                foreach (var v in verbs.Values.OrderBy(v => v.Verb.Name))
                    Console.WriteLine($"  {v.Verb.Name} {v.Verb.Usage}");
                return args.Length == 0 ? 0 : 2;
            }
            return (int)verb.Method.Invoke(null, new object[] { args.Skip(1).ToArray() });
        }
    }
}
