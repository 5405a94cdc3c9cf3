/*
 * Implements the vibration isolation interface with no working system behind it: reading State
 * always throws OmpException, and Dispose does nothing.
 */
using System;
using Rendario.Applications.Common.Logging;
using Rendario.Applications.Common.Omp.Interface;

namespace TemApp.OneOmp.Generic
{
  public sealed class UnAvailableIntegratedVibrationIsolationSystem:IIntegratedVibrationIsolationSystem

  {
    private const string IVISNotAvailableMessage = "IVIS is not available.";
    public IvisState State => throw new OmpException(IVISNotAvailableMessage);
    public void Dispose() { }
    /// <summary>
    /// Starts with an empty handler, so the event is not null even when no one subscribes.
    /// </summary>
    public event Action<IvisState> StateChanged = (a) => { };
  }
}
