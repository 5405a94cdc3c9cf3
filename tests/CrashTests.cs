/*
 * Runs the host executable under mono in a child process, so each deliberate crash ends only that
 * process, and then checks its exit code, its console output and the dump it wrote. StartHost
 * passes the dump folder, and optionally the pipe of a dump server, through environment variables.
 * RunHost waits for the child and joins its two output streams. SingleDump reads the one .dmp file
 * that a crash must leave. Dispose removes the dump folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Rendario.CrashHandler.Net;
using Xunit;

namespace Tests
{
    /// <summary>Crashes run in a child process (mono host.exe crash ...); the dumps go to a folder of the test's own.</summary>
    public class CrashTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own dump folder, so SingleDump sees only the dumps of that
        /// test.
        /// </summary>
        readonly string _dumpDir = Path.Combine(Path.GetTempPath(), $"dumps-{Guid.NewGuid():N}");

        public void Dispose()
        {
            if (Directory.Exists(_dumpDir)) Directory.Delete(_dumpDir, true);
        }

        Process StartHost(string arguments, string serverPipe = null)
        {
            // The path of host.exe is quoted so that spaces in the base directory do not split the
            // argument.
            var start = new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "host.exe")}\" {arguments}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            start.EnvironmentVariables["RENDARIO_CRASH_DUMP_PATH"] = _dumpDir;
            if (serverPipe != null) start.EnvironmentVariables["RENDARIO_CRASH_SERVER_PIPE"] = serverPipe;
            return Process.Start(start);
        }

        (int ExitCode, string Output) RunHost(string arguments, string serverPipe = null)
        {
            using (var process = StartHost(arguments, serverPipe))
            {
                // Standard error is read asynchronously while standard output is read to its end;
                // reading both synchronously could deadlock if the child fills the stderr pipe
                // while this thread waits on stdout.
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                // The 60-second cap turns a hung child into a failed assertion instead of a hung
                // test run.
                Assert.True(process.WaitForExit(60000));
                // The stderr text comes after the stdout text; by now the child has exited, so
                // Result does not block for long.
                return (process.ExitCode, output + error.Result);
            }
        }

        /// <summary>
        /// Single throws when the folder holds no dump or more than one, so this fails on both.
        /// </summary>
        string SingleDump() => File.ReadAllText(Directory.GetFiles(_dumpDir, "*.dmp").Single());

        [Fact]
        public void NativeAccessViolationCallsBackAndDumpsWithDiagnostics()
        {
            var (exitCode, output) = RunHost("crash nativeaccessviolation thisthread attach=/tmp/app.log");

            // 139 is 128 + 11, the usual exit status of a process ended by signal 11 (SIGSEGV).
            Assert.Equal(128 + 11, exitCode);
            Assert.Contains($"dump path: {_dumpDir}", output);
            Assert.Contains("pre-terminate callback", output);
            var dump = SingleDump();
            Assert.Contains("Reason: signal 11", dump);
            Assert.Contains("  host crash nativeaccessviolation thisthread attach=/tmp/app.log", dump);
            // The dump separates its lines with "\n" on every platform.
            Assert.Contains("Files for email:\n  /tmp/app.log", dump);
        }

        [Fact]
        public void CallDumpProcessDumpsAndTerminates()
        {
            var (exitCode, output) = RunHost("crash calldumpprocess thisthread");

            Assert.Equal(1, exitCode);
            Assert.DoesNotContain("ERROR", output);
            Assert.Contains("Reason: DumpProcessAndTerminate called", SingleDump());
        }

        [Fact]
        public void ManagedNullReferenceStaysAManagedException()
        {
            // Mono raises a null reference through SIGSEGV; the handler must leave that fault to Mono.
            var (exitCode, _) = RunHost("crash nullreference thisthread");

            // The null reference ends the process as an ordinary unhandled managed exception, with
            // exit code 1 and no signal status.
            Assert.Equal(1, exitCode);
            var dump = SingleDump();
            Assert.Contains("Reason: unhandled managed exception: ", dump);
            Assert.Contains("System.NullReferenceException", dump);
        }

        [Fact]
        public void InstallWithoutCrashWordsWritesNoDump()
        {
            var (exitCode, output) = RunHost("crash");

            Assert.Equal(0, exitCode);
            Assert.Contains("callback filter: 1", output);
            // Passes when the dump folder was never created or holds no files.
            Assert.False(Directory.Exists(_dumpDir) && Directory.GetFiles(_dumpDir).Any());
        }

        [Fact]
        public void DumpServerWritesTheDumpOfASharedClient()
        {
            // A GUID in the pipe name keeps parallel runs from connecting to each other's servers.
            var pipe = $"crash-test-{Guid.NewGuid():N}";
            using (var server = StartHost($"crash server {pipe} 60"))
            {
                try
                {
                    // Reading the first line waits until the server has started, so the client
                    // below connects only after that.
                    Assert.StartsWith("server on", server.StandardOutput.ReadLine());

                    var (exitCode, _) = RunHost("crash shared cxxexception thisthread", pipe);

                    // 134 is 128 + 6, the status of a process ended by signal 6 (SIGABRT).
                    Assert.Equal(128 + 6, exitCode);
                    // The server reports the client, its suspension, its dump and the client's
                    // diagnostic line, in that order.
                    Assert.StartsWith("client ", server.StandardOutput.ReadLine());
                    Assert.StartsWith("suspend client ", server.StandardOutput.ReadLine());
                    Assert.StartsWith("dump of client ", server.StandardOutput.ReadLine());
                    Assert.Equal("  diagnostic: host crash shared cxxexception thisthread", server.StandardOutput.ReadLine());
                    Assert.Contains("Reason: signal 6", SingleDump());
                }
                finally
                {
                    // Killed in finally because the server would otherwise keep running after the
                    // test, whether it passed or failed.
                    server.Kill();
                }
            }
        }

        [Fact]
        public void FailedTraceAssertDumpsThroughTheListener()
        {
            var (exitCode, output) = RunHost("crash assert");

            Assert.Equal(1, exitCode);
            Assert.Contains("trace listeners: CrashOnAssertionFailTraceListener; asserting", output);
            // No "still running" line means the failed assertion terminated the process before the
            // host went on.
            Assert.DoesNotContain("still running", output);
            Assert.Contains("Reason: DumpProcessAndTerminate called\nDiagnostic info:\n  host crash assert", SingleDump());
        }

        [Fact]
        public void CrashTesterNeedsACrashTypeAndAThreadType()
        {
            // One word alone does not count as a specified crash; a crash word together with a
            // thread word does.
            Assert.False(new CrashTester(new[] { "NullReference" }).CrashTypeSpecified);
            Assert.True(new CrashTester(new[] { "nullreference", "GUI" }).CrashTypeSpecified);
        }
    }
}
