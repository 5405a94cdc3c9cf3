using Rendario.Acquisition.Storage.Applications.gen;
using Rendario.Applications.Common.Logging;
using StorageServerWrapper.Shared.Interfaces;
using System;
using System.Runtime.CompilerServices;

namespace StorageServerWrapper.Shared.Utilities
{
    /// <summary>
    /// Extending the storge server wrapper
    /// </summary>
    public static class StorageServerExtensions
    {
        private const string ErrorMessage = "Error calling Storage Server: {0}";

        /// <summary>
        /// Tries to call the provided delegate, catches and logs exceptions
        /// </summary>
        /// <typeparam name="TStorageServerInstance">The type of the underlying storage server instance</typeparam>
        /// <typeparam name="TReturnValue">What the delegate returns if successful</typeparam>
        /// <param name="instance">Storage server instance, may be null</param>
        /// <param name="caller">Caller member name</param>
        /// <param name="storageServerAction">The delegate to call</param>
        /// <returns>TReturnValue</returns>
        public static TReturnValue TryCatchStorageServerCall<TStorageServerInstance, TReturnValue>(
               this TStorageServerInstance instance,
               ILogMessage log,
               Func<TStorageServerInstance, TReturnValue> storageServerAction,
               [CallerMemberName] string caller = null)
        {
            // Every exception from the delegate is swallowed here, so callers must treat the
            // default result as "call failed or returned nothing".
            try
            {
                return storageServerAction(instance);
            }
            catch (Exception e)
            {
                // The caller name comes from CallerMemberName, so the warning names the method
                // that made the storage server call, not this helper.
                log.Developer1.Warning(caller, string.Format(ErrorMessage, e));
                // Reference types come back as null and value types as their zero value, for
                // example false for bool and 0 for ulong.
                return default(TReturnValue);
            }
        }

        /// <summary>
        /// Translate the storage server job state to our domain state
        /// </summary>
        /// <param name="newJobState"></param>
        /// <returns></returns>
        public static JobStatus ToJobStatus(this enJobState newJobState)
        {
            // Any state without a case here, including ones added to enJobState later, maps to
            // Unknown and is never rejected.
            switch (newJobState)
            {
                case enJobState.Scheduled:
                    return JobStatus.Scheduled;
                case enJobState.Running:
                    return JobStatus.Running;
                case enJobState.Finished:
                    return JobStatus.Finished;
                default:
                    return JobStatus.Unknown;
            }
        }
    }
}
