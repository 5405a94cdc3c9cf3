/*
 * Declares the parameterless stdcall callback that InstallExceptionHandler passes to native code
 * as a function pointer.
 */
using System.Runtime.InteropServices;

namespace Rendario.CrashHandler.Net
{
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void PreTerminateCallback();
}
