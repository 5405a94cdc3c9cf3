/*
 * Installs native crash handling from managed code and forwards diagnostic strings to the native
 * library. InstallExceptionHandler first replaces every trace listener with
 * CrashOnAssertionFailTraceListener. It then stores the callback in a static field and passes it
 * to native code. After that, an assertion failure either breaks into an attached debugger or asks
 * native code to dump and terminate the process. The other calls go straight through P/Invoke, and
 * the managed SetDiagnosticInfo overload turns any sequence into an array whose length it passes
 * alongside.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Linq;

namespace Rendario.CrashHandler.Net
{
    /// <summary>
    /// Thin managed wrapper over the native crash handler; every call goes straight to
    /// Rendario.CrashHandler.Native.dll.
    /// </summary>
    public static class CrashHandlerClient
    {
        /// <summary>
        /// The callback is marshalled as a native function pointer, so the delegate object must
        /// stay reachable for as long as native code may call it.
        /// </summary>
        [DllImport("Rendario.CrashHandler.Native.dll", EntryPoint = "InstallExceptionHandler")]
        public static extern void InstallExceptionHandler_Internal(bool startDedicatedServer, [MarshalAs(UnmanagedType.FunctionPtr)] PreTerminateCallback callback);

        [DllImport("Rendario.CrashHandler.Native.dll")]
        public static extern void DumpProcessAndTerminate();

        [DllImport("Rendario.CrashHandler.Native.dll", EntryPoint = "SetClientDiagnosticInfo")]
        public static extern void SetDiagnosticInfo(int stringCount, [MarshalAs(UnmanagedType.LPArray,ArraySubType=UnmanagedType.LPWStr)] string[] diagStrings);

        [DllImport("RENDARIO.CrashHandler.Native.dll")]
        public static extern void SetClientFilePathsForEmail(int stringCount, [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr)] string[] paths);

        [DllImport("Rendario.CrashHandler.Native.dll")]
        public static extern int SetProcessUserModeExceptionProcessCallbackFilter(bool bEnable);

        [DllImport("Rendario.CrashHandler.Native.dll")]        
        public static extern int GetProcessUserModeExceptionCallbackFilterStatus();

        // Holds the callback handed to native code so it is not collected while still referenced there.
        private static PreTerminateCallback s_preTerminateCallback;

        /// <summary>
        /// Listeners are replaced before the native handler is installed, and the callback is
        /// stored in the static field before native code receives it.
        /// </summary>
        public static void InstallExceptionHandler( bool startDedicatedServer, PreTerminateCallback callback)
        {
            // Clearing also removes the default listener, so a failed Debug.Assert or Trace.Fail
            // reaches only the crash listener.
            Trace.Listeners.Clear();
            Trace.Listeners.Add(new CrashOnAssertionFailTraceListener());

            s_preTerminateCallback = callback;
            InstallExceptionHandler_Internal(startDedicatedServer, s_preTerminateCallback);
        }

        public static void SetDiagnosticInfo(IEnumerable<string> diagStrings)
        {
            // The sequence is enumerated exactly once, so the count always matches the array:
            // three strings give a count of 3.
            var diagStringsArray = diagStrings.ToArray();
            SetDiagnosticInfo(diagStringsArray.Length, diagStringsArray);
        }
        
    }

    /// <summary>
    /// Discards all written text and acts only on Fail.
    /// </summary>
    public class CrashOnAssertionFailTraceListener : TraceListener
    {
        public override void Write(string message)
        {
        }

        public override void WriteLine(string message)
        {
        }

        public override void Fail(string message)
        {
            // The single-argument form forwards with an empty detail so both Fail overloads behave
            // identically.
            Fail(message, "");
        }

        public override void Fail(string message, string detailMessage)
        {
            // When a debugger is attached it breaks there so the failure can be inspected;
            // otherwise the process is dumped and terminated natively.
            if( Debugger.IsAttached )
            {
                Debugger.Break();
            }
            else
            {
                CrashHandlerClient.DumpProcessAndTerminate();
            }
        }
    }
}
