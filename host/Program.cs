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
            var code = (int)verb.Method.Invoke(null, new object[] { args.Skip(1).ToArray() });
            // Mono 6.8 ends a process whose Main returns by aborting its thread-pool workers and waiting for them; a worker
            // still finishing an HTTP connection's work (the ML verbs' calls) can miss the abort and hold the process until
            // its idle timeout (5-60 s). The program ends with its verb (a test calling Main goes on). It first destroys the
            // instrument a verb left open, as the host application does when it closes: Environment.Exit suspends the
            // instrument's dispatcher threads as they retake their queue's lock, and the finalizer, finalizing the
            // dispatchers at shutdown, waited for that lock until the runtime gave up on it (42 s).
            if (Assembly.GetEntryAssembly() == typeof(Program).Assembly)
            {
                TemApp.OneOmp.OneOmpFactory.DestroyOneOMP();
                Environment.Exit(code);
            }
            return code;
        }
    }
}
