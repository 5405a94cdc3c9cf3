/*
 * Deliberately crashes the process in a way selected by command-line arguments, to exercise the
 * crash handler. The constructor picks one CrashType and one ThreadType name from the arguments,
 * case-insensitively, and maps each value to an action. TriggerCrash runs the optional pre-crash
 * action. It then hands the chosen crash function, wrapped in a try/finally that records stack
 * unwinding, to the chosen thread strategy. The strategies set RequiresMainThreadMessageLoop or
 * SpawnedBackgroundCrashThread during TriggerCrash, telling the caller afterwards whether the
 * current thread must pump messages or merely stay alive.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace Rendario.CrashHandler.Net
{
    public class CrashTester
    {
        /// <summary>
        /// Unknown is the default(T) returned when no argument matches; the other names are matched
        /// literally against the arguments, so renaming a member changes the accepted command line.
        /// </summary>
        private enum CrashType
        {
            Unknown,
            ThrowException,
            NullReference,
            ThreadAbortAsync,
            ThreadAbortSynchronously,
            OutOfMemory,
            InnerException,
            NativeAccessViolation,
            CxxException,
            CallDumpProcess,
            InvalidParameter,
            PureVirtualCall,
            OnFormLoad,
        }

        private enum ThreadType
        {
            Unknown,
            Gui,
            Background,
            BackgroundGui,
            Win32,
            ThisThread,
        }

        /// <summary>
        /// Native helpers that raise faults the managed runtime cannot catch as ordinary
        /// exceptions; TestWin32Thread receives the delayed crash action from ThreadFuncWin32.
        /// </summary>
        internal static class GenerateNativeExceptions
        {
            [DllImport("Rendario.GenerateNativeExceptions.dll")]
            public static extern void TestAccessViolation();

            [DllImport("Rendario.GenerateNativeExceptions.dll")]
            public static extern void TestCxxException();

            [DllImport("Rendario.GenerateNativeExceptions.dll")]
            public static extern void TestInvalidParam();

            [DllImport("Rendario.GenerateNativeExceptions.dll")]
            public static extern void TestPureVirtualCall();

            [DllImport("Rendario.GenerateNativeExceptions.dll")]
            public static extern void TestWin32Thread(Action func);
        }

        /// <summary>
        /// Delay applied by the background and GUI strategies, and the sleep that the asynchronous
        /// abort test expects to be cut short.
        /// </summary>
        const int DelayBeforeCrashMs = 5000;

        readonly Dictionary<CrashType,Action> _crashTypeFuncs;
        readonly Dictionary<ThreadType,Action<Action>> _threadTypeFuncs;
        readonly CrashType _crashType;
        readonly ThreadType _threadType;
        /// <summary>
        /// Set by both thread-abort crash functions so the aborting code and the log messages can
        /// refer to the target thread.
        /// </summary>
        Thread _threadToAbort;
        readonly Action _preCrashAction;
        /// <summary>
        /// Moves from "Initialised" to "modified" when the crash function starts and to "unwound"
        /// if its finally block runs, letting the caller observe whether unwinding happened.
        /// </summary>
        string _testStackUnwindDebug = "Initialised";

        public CrashTester(IEnumerable<string> args) : this(args, null)
        {
        }

        public CrashTester(IEnumerable<string> args, Action preCrashAction)
        {
            // For example, arguments "nullreference" and "Background" yield NullReference and
            // Background.
            _crashType = FindEnumInArgs<CrashType>(args);
            _threadType = FindEnumInArgs<ThreadType>(args);
            _preCrashAction = preCrashAction;
            // Unknown has no entry in either dictionary; CrashTypeSpecified is the check that both
            // values were found.
            _crashTypeFuncs = new Dictionary<CrashType, Action>()
                                  {
                                      {CrashType.ThrowException,CrashFuncThrowException},
                                      {CrashType.NullReference, CrashFuncNullReference},
                                      {CrashType.ThreadAbortAsync, CrashFuncThreadAbortAsync},
                                      {CrashType.ThreadAbortSynchronously, CrashFuncThreadAbortSync},
                                      {CrashType.OutOfMemory, CrashFuncOutOfMemory},
                                      {CrashType.InnerException, CrashFuncInnerException},
                                      {CrashType.NativeAccessViolation, GenerateNativeExceptions.TestAccessViolation},
                                      {CrashType.CxxException, GenerateNativeExceptions.TestCxxException},
                                      {CrashType.PureVirtualCall, GenerateNativeExceptions.TestPureVirtualCall},
                                      {CrashType.InvalidParameter, GenerateNativeExceptions.TestInvalidParam},
                                      {CrashType.CallDumpProcess, CrashHandlerClient.DumpProcessAndTerminate},
                                      {CrashType.OnFormLoad, CrashFuncOnFormLoad},
                                  };

            _threadTypeFuncs = new Dictionary<ThreadType, Action<Action>>()
                                   {
                                       {ThreadType.Gui, ThreadFuncGui},
                                       {ThreadType.Background, ThreadFuncBackground},
                                       {ThreadType.BackgroundGui, ThreadFuncBackgroundGui},
                                       {ThreadType.Win32, ThreadFuncWin32},
                                       {ThreadType.ThisThread, ThreadFuncThisThread},
                                   };
        }

        public bool CrashTypeSpecified
        {
            get
            {
                return _crashType != CrashType.Unknown && _threadType != ThreadType.Unknown;
            }
        }

        public string TestStackUnwindDebug
        {
            get
            {
                return _testStackUnwindDebug;
            }
        }

        public bool RequiresMainThreadMessageLoop { get; private set; }

        public bool SpawnedBackgroundCrashThread { get; private set; }

        /// <summary>
        /// The thread-abort types are the only crashes where the stack is expected to unwind
        /// normally.
        /// </summary>
        public bool ThreadAbortTest
        {
            get
            {
                return _crashType == CrashType.ThreadAbortAsync || _crashType == CrashType.ThreadAbortSynchronously;
            }
        }

        public void TriggerCrash()
        {
            if( !CrashTypeSpecified )
            {
                MessageBox.Show("Crash type not set. Check your command line arguments.");
                Process.GetCurrentProcess().Kill();
            }

            if (_preCrashAction != null)
            {
                _preCrashAction();
            }

            var crashFunc = _crashTypeFuncs[_crashType];
            // The lambda defers the wrapped call, so each thread strategy decides on which thread,
            // and after what delay, the crash actually runs.
            _threadTypeFuncs[_threadType](() => CrashFuncWrappedWithDebug(crashFunc));
        }

        private static T FindEnumInArgs<T>(IEnumerable<string> args)
        {
            // Names are tried in enum value order and the first one present in args wins, so with
            // both "OutOfMemory" and "ThrowException" given, ThrowException is chosen.
            var argName = Enum.GetNames(typeof(T)).FirstOrDefault(name => args.Contains(name, StringComparer.OrdinalIgnoreCase));
            if( argName != null )
            {
                // argName comes from Enum.GetNames, so the case-sensitive parse always matches
                // exactly.
                return (T)Enum.Parse(typeof(T),argName);
            }
            return default(T);
        }

        private void CrashFuncWrappedWithDebug(Action crashFunc)
        {
            try
            {
                _testStackUnwindDebug = "modified";
                Console.WriteLine("Calling crash function on thread {0}", Thread.CurrentThread.ManagedThreadId);
                crashFunc();
            }
            finally
            {
                _testStackUnwindDebug = "unwound";
                // For every crash except a thread abort, the crash handler is expected to end the
                // process before this finally block runs, so reaching it is reported.
                if( !ThreadAbortTest )
                {
                    Console.WriteLine("ERROR Program should terminate before stack unwinds");
                }
            }
        }

        private void CrashFuncThrowException()
        {
            throw new Exception("Test Exception");
        }

        private void CrashFuncNullReference()
        {
            var list = new LinkedList<object>();
            list.AddFirst(new LinkedListNode<object>(new object()));
            // The list has one node, so First.Next is null and reading Value throws
            // NullReferenceException.
            var result = list.First.Next.Value.ToString(); // Stop inlining as it messes up the stack trace
            Console.WriteLine(result);
        }

        private void CrashFuncThreadAbortAsync()
        {
            _threadToAbort = Thread.CurrentThread;
            // A pool thread waits 100 ms, then aborts this thread while it is still in the 5000 ms
            // sleep, so the finally below logs the unwind.
            ThreadPool.QueueUserWorkItem(unused =>
                                             {
                                                 Thread.Sleep(100); // Let exception handler start
                                                 Console.WriteLine("Aborting thread {0} from thread {1}",
                                                                   _threadToAbort.ManagedThreadId,
                                                                   Thread.CurrentThread.ManagedThreadId);
                                                 _threadToAbort.Abort();
                                             });
            try
            {
                Thread.Sleep(DelayBeforeCrashMs);
                Console.WriteLine("ERROR Thread {0} sleep complete, should have been aborted by now",Thread.CurrentThread.ManagedThreadId);
            }
            finally
            {
                Console.WriteLine("Unwinding stack in aborted thread {0}",_threadToAbort.ManagedThreadId);
            }
        }

        private void CrashFuncThreadAbortSync()
        {
            Console.WriteLine("Calling CurrentThread.Abort in thread {0}",Thread.CurrentThread.ManagedThreadId);
            _threadToAbort = Thread.CurrentThread;
            // Aborting the current thread raises ThreadAbortException right here, unwinding
            // through CrashFuncWrappedWithDebug.
            Thread.CurrentThread.Abort();
        }

        void CrashFuncOutOfMemory()
        {
            List<object> memChunks = new List<object>();
            while (true)
            {
                // Each pass allocates 1 MiB and writes one byte every 1024 bytes, 1024 writes per
                // chunk, so the memory is actually touched; the list keeps every chunk alive until
                // allocation fails with OutOfMemoryException.
                byte[] bytes = new byte[1024 * 1024];
                for (long memI = 0; memI < 1024*1024; memI += 1024)
                {
                    bytes[memI] = 1;
                }
                memChunks.Add(bytes);
            }

        }

        private void CrashFuncInnerException()
        {
            var type = GetType();
            // The name must match the private instance method exactly, hence NonPublic and
            // Instance; a rename would make method null.
            var method = type.GetMethod("CrashFuncNullReference", BindingFlags.Instance | BindingFlags.NonPublic);

            // Cause a TargetInvocationException by calling via reflection
            method.Invoke(this, new object[] { });
        }

        private void CrashFuncOnFormLoad()
        {
            var form = new TestFormOnLoadException();
            // ShowDialog raises OnLoad, whose override throws before the form is shown.
            form.ShowDialog();
        }

        class TestFormOnLoadException : Form
        {
            protected override void OnLoad(EventArgs e)
            {
                throw new Exception("Exception in Form.OnLoad");
            }
        }

        private void ThreadFuncGui(Action crashFunc)
        {
            // The crash is posted to this thread's message queue, so it only runs once the caller
            // pumps messages on this thread.
            RequiresMainThreadMessageLoop = true;
            QueueCrashForMessageLoopOfCurrentThread(crashFunc);
        }

        private void QueueCrashForMessageLoopOfCurrentThread(Action crashFunc)
        {
            var control = new Control(); // Create handle. Any IWin32Window would do
            // Creating the handle here binds the control to the current thread, so BeginInvoke
            // later posts onto this thread's message loop.
            control.CreateControl();
            var origThreadId = Thread.CurrentThread.ManagedThreadId;
            ThreadPool.QueueUserWorkItem(unused =>
                                             {
                                                 Thread.Sleep(DelayBeforeCrashMs);
                                                 var threadId = Thread.CurrentThread.ManagedThreadId;
                                                 Console.WriteLine("Invoking crash function on thread {0} from thread {1}", origThreadId, threadId);
                                                 var ar = control.BeginInvoke((MethodInvoker)(() => crashFunc()));
                                                 // EndInvoke blocks the pool thread until the crash
                                                 // delegate finishes on the GUI thread, so the next
                                                 // message is printed only if the crash returns.
                                                 control.EndInvoke(ar);
                                                 Console.WriteLine("Invoke onto gui thread {0} completed, thread {1} now done", origThreadId, threadId);
                                             });
        }

        private void ThreadFuncBackground(Action crashFunc)
        {
            SpawnedBackgroundCrashThread = true;
            ThreadPool.QueueUserWorkItem(unused =>
                                               {
                                                   Thread.Sleep(DelayBeforeCrashMs);
                                                   crashFunc();
                                               });
        }

        private void ThreadFuncBackgroundGui(Action crashFunc)
        {
            SpawnedBackgroundCrashThread = true;
            // The pool thread creates the control itself and then runs its own message loop with
            // Application.Run, so the crash runs on that background thread rather than the main
            // one.
            ThreadPool.QueueUserWorkItem(unused =>
                                               {
                                                   QueueCrashForMessageLoopOfCurrentThread(crashFunc);
                                                   Console.WriteLine("Background gui thread {0} entering message loop", Thread.CurrentThread.ManagedThreadId);
                                                   Application.Run();
                                               });
        }

        private void ThreadFuncWin32(Action crashFunc)
        {
            SpawnedBackgroundCrashThread = true;
            Action waitAndCrash = () =>
                                      {
                                          Thread.Sleep(DelayBeforeCrashMs);
                                          crashFunc();
                                      };
            // The delayed crash action is handed to the native helper instead of a managed thread.
            GenerateNativeExceptions.TestWin32Thread(waitAndCrash);
        }

        private void ThreadFuncThisThread(Action crashFunc)
        {
            // Runs synchronously on the calling thread with no delay, and sets neither status
            // property.
            crashFunc(); 
        }
    }
}
