/*
 * Runs the "crash" verb in one of two modes: a crash-dump server, or this process as a
 * crash-handler client that then crashes on purpose. The client path prints the dump path and
 * installs the handler, using its own dump server or a running one when "shared" is given. It then
 * sets diagnostics, attachments and the exception callback filter, and raises either a failed
 * Trace.Assert or a CrashTester crash. If the process is still alive afterwards it reports that
 * and returns 1. The server path registers three printing callbacks, starts the server on a pipe
 * and sleeps. Every delegate given to native code is first stored in a static field.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Rendario.CrashHandler.Net;

namespace Host
{
    /// <summary>Part 010: the crash handler (client and dump server) and the crash tester driven by words.</summary>
    static class VerbsCrash
    {
        // The native side holds these callbacks; kept here so they are not collected.
        static PreTerminateCallback _preTerminate;
        static CrashHandlerServer.ClientDumpRequested _dumpRequested;
        static CrashHandlerServer.ClientConnectionChange _connectionChange;
        static CrashHandlerServer.SuspendProcess _suspend;

        [Verb("crash", "[shared] [attach=FILE] [CRASHTYPE THREADTYPE | assert] | server [PIPE] [SECONDS]   install the crash handler "
                       + "and raise a crash (e.g. nativeaccessviolation thisthread; assert: a failed Trace.Assert); dumps go to the dump path")]
        static int Crash(string[] args)
        {
            // "server" as the first word, in any case, switches to the dump server; the words
            // after it become its PIPE and SECONDS.
            if (args.Length > 0 && args[0].Equals("server", StringComparison.OrdinalIgnoreCase))
                return Server(args.Skip(1).ToArray());

            Console.WriteLine($"dump path: {CrashHandlerServer.GetDumpPath()}");
            // Stored in the static field before it is passed to InstallExceptionHandler, so the
            // delegate the handler keeps stays reachable.
            _preTerminate = () => Console.WriteLine("pre-terminate callback");
            // "shared": leave dumping to a running dump server (host crash server) instead of a dedicated one.
            CrashHandlerClient.InstallExceptionHandler(!args.Contains("shared", StringComparer.OrdinalIgnoreCase), _preTerminate);
            // The whole command line goes into the diagnostic strings, so a dump records which
            // crash test produced it.
            CrashHandlerClient.SetDiagnosticInfo(new[] { "host crash " + string.Join(" ", args) });
            // The prefix match is case-sensitive, unlike "shared" and "assert"; for example
            // "attach=log.txt" gives "log.txt". The count and the array are passed together.
            var attachments = args.Where(a => a.StartsWith("attach=")).Select(a => a.Substring("attach=".Length)).ToArray();
            CrashHandlerClient.SetClientFilePathsForEmail(attachments.Length, attachments);
            CrashHandlerClient.SetProcessUserModeExceptionProcessCallbackFilter(true);
            Console.WriteLine($"callback filter: {CrashHandlerClient.GetProcessUserModeExceptionCallbackFilterStatus()}");

            if (args.Contains("assert", StringComparer.OrdinalIgnoreCase))
            {
                // The handler put CrashOnAssertionFailTraceListener in place of the trace listeners.
                Console.WriteLine($"trace listeners: {string.Join(", ", Trace.Listeners.Cast<TraceListener>().Select(l => l.GetType().Name))}; asserting");
                Trace.Assert(false, "host crash assert");
                Console.WriteLine("still running after the failed assertion");
                return 1;
            }

            // CrashTester reads the crash type and thread type from the same words; when either is
            // missing, only the handler is installed and the verb returns 0.
            var tester = new CrashTester(args, () => Console.WriteLine("crashing"));
            if (!tester.CrashTypeSpecified)
            {
                Console.WriteLine("crash handler installed; no crash type and thread type named");
                return 0;
            }
            tester.TriggerCrash();
            // Application.Run blocks to run the message loop that some crash types need; a crash
            // on a spawned thread gets 30 seconds on this one; other crashes fall straight
            // through.
            if (tester.RequiresMainThreadMessageLoop)
                Application.Run();
            else if (tester.SpawnedBackgroundCrashThread)
                Thread.Sleep(TimeSpan.FromSeconds(30));
            Console.WriteLine($"still running; stack unwind: {tester.TestStackUnwindDebug}");
            // Reaching here means no crash ended the process, so 1 reports the test as failed.
            return 1;
        }

        /// <summary>Runs the dump server on PIPE for SECONDS, printing what its clients report.</summary>
        static int Server(string[] args)
        {
            var pipe = args.Length > 0 ? args[0] : "Rendario.CrashHandler";
            // With no arguments the pipe name shown is used and the server runs 60 seconds;
            // int.Parse throws on a SECONDS that is not a number.
            var seconds = args.Length > 1 ? int.Parse(args[1]) : 60;
            _connectionChange = (pid, connected, count) =>
                Console.WriteLine($"client {pid} {(connected ? "connected" : "disconnected")}, {count} connected");
            _suspend = (pid, threadToIgnore) => Console.WriteLine($"suspend client {pid} except thread {threadToIgnore}");
            _dumpRequested = (pid, tid, resume, dumpFilePath, outOfMemory, dumpError, diagStrings, diagCount,
                              emailAttachments, emailCount, prompt) =>
            {
                // dumpFilePath is a native pointer, read as a UTF-16 string; resume, prompt and
                // the two counts are not used.
                Console.WriteLine($"dump of client {pid} thread {tid}: {Marshal.PtrToStringUni(dumpFilePath)}"
                                  + (dumpError ? " (dump failed)" : "") + (outOfMemory ? " (out of memory)" : ""));
                foreach (var s in diagStrings) Console.WriteLine($"  diagnostic: {s}");
                foreach (var s in emailAttachments) Console.WriteLine($"  attachment: {s}");
            };
            if (!CrashHandlerServer.StartServer(pipe, _dumpRequested, _connectionChange, _suspend))
            {
                Console.WriteLine($"server could not start on {pipe}");
                return 1;
            }
            Console.WriteLine($"server on {pipe}, dump path: {CrashHandlerServer.GetDumpPath()}");
            // The server runs only while this thread sleeps; the verb returns 0 when the time is
            // up.
            Thread.Sleep(TimeSpan.FromSeconds(seconds));
            return 0;
        }
    }
}
