/*
 * Declares the native crash server entry points. StartServer takes a pipe name and three callbacks
 * that native code invokes when a client requests a dump, when a client connects or disconnects,
 * and when a process is to be suspended. GetDumpPath returns the dump location as a BSTR that the
 * marshaller turns into a string.
 */
using System;
using System.Runtime.InteropServices;

namespace Rendario.CrashHandler.Net
{
    public static class CrashHandlerServer
    {
        /// <summary>
        /// SizeParamIndex 7 and 9 are zero-based positions of diagStringsCount and
        /// emailAttachmentCount, so the marshaller sizes each array from them; reordering the
        /// parameters would break this. The bools are marshalled as one byte each.
        /// </summary>
        public delegate void ClientDumpRequested(
            uint processId,
            uint clientThreadId,
            IntPtr resumeClient,
            IntPtr dumpFilePath,
            [MarshalAs(UnmanagedType.I1)]
            bool isDotNetOutOfMemory,
            [MarshalAs(UnmanagedType.I1)]
            bool dumpGenerationError,
            [MarshalAs(UnmanagedType.LPArray, ArraySubType=UnmanagedType.BStr, SizeParamIndex=7)]
            string[] diagStrings,
            [MarshalAs(UnmanagedType.I4)]
            int diagStringsCount,
            [MarshalAs(UnmanagedType.LPArray, ArraySubType=UnmanagedType.BStr, SizeParamIndex=9)]
            string[] emailAttachments,
            [MarshalAs(UnmanagedType.I4)]
            int emailAttachmentCount,
            [MarshalAs(UnmanagedType.I1)]
            bool shouldPromptForSave);

        public delegate void ClientConnectionChange(uint processId, bool connected, int newConnectionCount);

        public delegate void SuspendProcess(uint processId, uint threadToIgnore);

        /// <summary>
        /// The delegates passed here must be kept referenced by the caller while the server can
        /// still invoke them.
        /// </summary>
        [DllImport("Rendario.CrashHandler.Native.dll")]
        public static extern bool StartServer([MarshalAs(UnmanagedType.LPWStr)]string pipeName,
                                              ClientDumpRequested clientDumpRequestedFunc,
                                              ClientConnectionChange clientConnectionChangeFunc,
                                              SuspendProcess suspendProcessFunc);

        /// <summary>
        /// The marshaller converts the returned BSTR to a managed string and frees the native copy.
        /// </summary>
        [DllImport("Rendario.CrashHandler.Native.dll", EntryPoint="GetDumpPathBSTR")]
        [return:MarshalAs(UnmanagedType.BStr)]
        public static extern string GetDumpPath();
    }
}
