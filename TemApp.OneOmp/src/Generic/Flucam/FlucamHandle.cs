/*
 * Wraps a native FluCam handle taken when the object is created, and throws AcquisitionException
 * if none is returned. Dispose releases the handle and nulls the field, which makes IsValid false
 * and turns a second Dispose into a no-op.
 */
using System;

using System.Diagnostics.CodeAnalysis;

using Rendario.Applications.Common.Omp.Interface;
using FlucamClientCLRWrapper;


namespace TemApp.OneOmp.Generic.Flucam
{
    [ExcludeFromCodeCoverage(Justification = "Proxy")]
    internal class FlucamHandle : IDisposable
    {
        public bool IsValid => handle != null;

        private ManagedFlucamHandle handle = ManagedFlucamHandle.GetHandle();

        public FlucamHandle()
        {
            if (!IsValid)
                throw new AcquisitionException("Getting FluCam handle failed!");
        }

        public void Dispose()
        {
            handle?.Dispose();
            handle = null;
        }
    }
}
