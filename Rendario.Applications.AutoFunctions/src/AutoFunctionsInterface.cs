/*
 * Runs one TEM or STEM autofocus or auto-eucentric routine at a time. Each Start method checks
 * that the slot is free, builds a routine, wires its progress, message and lifecycle callbacks,
 * stores it and starts it. Every callback becomes an ExecutionStateChanged event that carries the
 * routine's id and state. Stopped, Failed and Succeeded clear the slot before they raise their
 * event, and that is what lets the next Start pass. Dispose stops a running routine and waits up
 * to five seconds for a terminal event.
 */
using Rendario.Applications.AutoFunctionsInterface.BusinessLogic.AutoFunctions;
using Rendario.Applications.Common.Logging;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Functions.Autofunctions;
using System;
using System.Threading;

namespace Rendario.Applications.AutoFunctionsInterface.BusinessLogic
{
  public class AutofunctionsInterface : AutoFunctionsBase, IAutofunctionsInterface, IExecutionStateEvents, IDisposable
  {
    static LogMessage Log = new LogMessage(General.LogOriginator, typeof(AutofunctionsInterface));

    public event EventHandler<ExecutionStateChangedEventArgs> ExecutionStateChanged;
    /// <summary>
    /// Volatile, so a write made on one thread is seen by reads on another. Null means that no
    /// routine is running, and every start check and query depends on that.
    /// </summary>
    private volatile IAutoFunction autoFunction;
    /// <summary>
    /// Holds the latest value from OnProgress. It is reset to zero at each start and is returned by
    /// GetRunningAutofunction and sent with message events.
    /// </summary>
    private double progress;
    private bool disposed;
    /// <summary>
    /// Created fresh by StopAnyRunningAutofunction and set by OnExecutionStateChanged when a
    /// terminal state is sent.
    /// </summary>
    private AutoResetEvent trigger;

    public AutofunctionsInterface()
    {
      Log.Developer2.Information(nameof(AutofunctionsInterface), "Constructor called");
      // The base handler removes itself on its first call, so only the first InstrumentRequested
      // raised after construction reaches it.
      OmpFactory.InstrumentRequested += OnInstrumentRequested;
    }

    public void Dispose()
    {
      Log.Developer2.Information(nameof(Dispose), "Entry");

      StopAnyRunningAutofunction();

      // Only the Start methods check this flag, so GetRunningAutofunction and
      // AbortRunningAutofunction keep working after Dispose.
      disposed = true;

      Log.Developer2.Information(nameof(Dispose), "Exit");
    }

    public void GetRunningAutofunction(out AutofunctionId id, out double progress)
    {
      if (autoFunction != null)
      {
        id = autoFunction.Id;
        progress = this.progress;
      }
      else
      {
        // Undefined with zero progress tells the caller that nothing is running.
        id = AutofunctionId.Undefined;
        progress = 0.0;
      }
    }

    public void StartAutoAlignmentSequence(AutofunctionId[] autoFunctions)
    {
    }

    public void UndoLastAlignments()
    {
    }

    public void StartStemAutoEucentric(StemAcquisitionSettings acquisitionSettings, double maximumTiltAngleInRadians)
    {
      Log.Developer2.Information(nameof(StartStemAutoEucentric), "Entry");

      VerifyNotDisposed();

      // Throws InvalidOperationException while a routine is still stored, for example one that has
      // not yet raised Stopped, Failed or Succeeded.
      CheckStartOfAutofunctionAllowed();

      progress = 0.0;

      // OnMessage is passed for all three message callbacks, so every kind of message becomes a
      // Running event with the current progress.
      var autoF = new StemAutoEucentricAutoFunction(
        acquisitionSettings,
        OnProgress,
        OnMessage,
        OnMessage,
        OnMessage);

      // The caller's maximum tilt replaces the routine's FinalStageTiltAngle before the routine
      // starts.
      autoF.FinalStageTiltAngle = maximumTiltAngleInRadians;

      autoF.Started += OnAutoFunctionStarted;
      autoF.Stopped += OnAutoFunctionStopped;
      autoF.Failed += OnAutoFunctionFailed;
      autoF.Succeeded += OnAutoFunctionSucceeded;

      // Stored before Start so that callbacks fired during Start find the field set, because they
      // read autoFunction.Id.
      autoFunction = autoF;
      autoFunction.Start();
    }

    public void StartStemAutoFocus(StemAcquisitionSettings acquisitionSettings, FocusMethod focusMethod)
    {
      Log.Developer2.Information(nameof(StartStemAutoFocus), "Entry");

      VerifyNotDisposed();

      CheckStartOfAutofunctionAllowed();

      progress = 0.0;

      var autoF = new StemAutoFocusAutoFunction(
        acquisitionSettings,
        OnProgress,
        OnMessage,
        OnMessage,
        OnMessage);

      autoF.Method = focusMethod;

      autoF.Started += OnAutoFunctionStarted;
      autoF.Stopped += OnAutoFunctionStopped;
      autoF.Failed += OnAutoFunctionFailed;
      autoF.Succeeded += OnAutoFunctionSucceeded;

      autoFunction = autoF;
      autoFunction.Start();
    }

    public void StartTemAutoEucentric(TemAcquisitionSettings acquisitionSettings, double maximumTiltAngleInRadians)
    {
      Log.Developer2.Information(nameof(StartTemAutoEucentric), "Entry");

      VerifyNotDisposed();

      CheckStartOfAutofunctionAllowed();

      progress = 0.0;

      var autoF = new TemAutoEucentricAutoFunction(
        acquisitionSettings,
        OnProgress,
        OnMessage,
        OnMessage,
        OnMessage);

      autoF.FinalStageTiltAngle = maximumTiltAngleInRadians;

      autoF.Started += OnAutoFunctionStarted;
      autoF.Stopped += OnAutoFunctionStopped;
      autoF.Failed += OnAutoFunctionFailed;
      autoF.Succeeded += OnAutoFunctionSucceeded;

      autoFunction = autoF;
      autoFunction.Start();
    }

    public void StartTemAutoFocus(TemAcquisitionSettings acquisitionSettings)
    {
      Log.Developer2.Information(nameof(StartTemAutoFocus), "Entry");

      VerifyNotDisposed();

      CheckStartOfAutofunctionAllowed();

      progress = 0.0;

      var autoF = new TemAutoFocusAutoFunction(
        acquisitionSettings,
        OnProgress,
        OnMessage,
        OnMessage,
        OnMessage);

      // Unlike the other three starts, this one sets no extra property, so the routine runs with
      // its own settings.
      autoF.Started += OnAutoFunctionStarted;
      autoF.Stopped += OnAutoFunctionStopped;
      autoF.Failed += OnAutoFunctionFailed;
      autoF.Succeeded += OnAutoFunctionSucceeded;

      autoFunction = autoF;
      autoFunction.Start();
    }

    public void AbortRunningAutofunction()
    {
      if (autoFunction != null)
      {
        Log.Developer2.Information("AbortRunningAutoFunction", "Aborting {0}", autoFunction.Id);

        // This only requests the stop. The field is cleared later by a terminal handler, and until
        // that handler runs, Start calls still throw.
        autoFunction.Stop();
      }
      else
      {
        Log.Developer2.Information("AbortRunningAutoFunction", "Call ignored because there is no autofunction running");
      }
    }

    private AutofunctionId GetIdOfRunningAutofunction()
    {
      var id = AutofunctionId.Undefined;

      if (autoFunction != null)
      {
        id = autoFunction.Id;
      }

      Log.Developer2.Information("GetIdOfRunningAutoFunction", "Id = {0}", id);

      return id;
    }

    private void CheckStartOfAutofunctionAllowed()
    {
      var autoFunctionId = GetIdOfRunningAutofunction();

      if (autoFunctionId != AutofunctionId.Undefined)
      {
        throw new InvalidOperationException("Cannot start an autofunction while " + autoFunctionId + " is still running.");
      }
    }

    private void ClearAutoFunction()
    {
      // Detaches the lifecycle handlers so the finished routine no longer raises them here, then
      // frees the slot for the next start.
      autoFunction.Started -= OnAutoFunctionStarted;
      autoFunction.Stopped -= OnAutoFunctionStopped;
      autoFunction.Succeeded -= OnAutoFunctionSucceeded;
      autoFunction.Failed -= OnAutoFunctionFailed;

      autoFunction = null;
    }

    private void OnProgress(double progress)
    {
      this.progress = progress;
      // Reports the new progress with an empty message while the state stays Running.
      SendExecutionStateChangedEvent(new ExecutionStateChangedEventArgs(autoFunction.Id, ExecutionState.Running, progress, string.Empty));
    }

    private void OnMessage(string message)
    {
      SendExecutionStateChangedEvent(new ExecutionStateChangedEventArgs(autoFunction.Id, ExecutionState.Running, progress, message));
    }

    private void OnAutoFunctionStarted(object sender, EventArgs e)
    {
      // Started maps to ReadyForRunning. Running is used only by progress and message events.
      SendExecutionStateChangedEvent(new ExecutionStateChangedEventArgs(autoFunction.Id, ExecutionState.ReadyForRunning));
    }

    private void OnAutoFunctionStopped(object sender, EventArgs e)
    {
      // The id is read before ClearAutoFunction nulls the field. Listeners then see no running
      // routine and may start another, but the sender passed to them is null.
      var autoFunctionId = autoFunction.Id;
      ClearAutoFunction();
      SendExecutionStateChangedEvent(new ExecutionStateChangedEventArgs(autoFunctionId, ExecutionState.Aborted));
    }

    private void OnAutoFunctionFailed(object sender, EventArgs<string> e)
    {
      var autoFunctionId = autoFunction.Id;
      ClearAutoFunction();
      SendExecutionStateChangedEvent(new ExecutionStateChangedEventArgs(autoFunctionId, ExecutionState.Failed, message: e.Data));
    }

    private void OnAutoFunctionSucceeded(object sender, EventArgs e)
    {
      var autoFunctionId = autoFunction.Id;
      ClearAutoFunction();
      SendExecutionStateChangedEvent(new ExecutionStateChangedEventArgs(autoFunctionId, ExecutionState.Succeeded));
    }

    private void OnExecutionStateChanged(object sender, ExecutionStateChangedEventArgs executionStateChangedEventArgs)
    {
      // Only terminal states release the wait in StopAnyRunningAutofunction. Progress and message
      // events are ignored.
      if (executionStateChangedEventArgs.ExecutionState == ExecutionState.Succeeded ||
          executionStateChangedEventArgs.ExecutionState == ExecutionState.Failed ||
          executionStateChangedEventArgs.ExecutionState == ExecutionState.Aborted)
      {
        trigger.Set();
      }
    }

    private void SendExecutionStateChangedEvent(ExecutionStateChangedEventArgs executionStateChangedEventArgs)
    {
      LogExecutionStateChangedEvent(executionStateChangedEventArgs);

      if (ExecutionStateChanged != null)
      {
        ExecutionStateChanged.Invoke(autoFunction, executionStateChangedEventArgs);
      }
    }

    private void LogExecutionStateChangedEvent(ExecutionStateChangedEventArgs eventArgs)
    {
      var eventArgsProgress = eventArgs.Progress.HasValue ? eventArgs.Progress.Value.ToString() : "(null)";
      var eventArgsMessage = eventArgs.Message ?? "(null)";
      // The count includes OnExecutionStateChanged while a stop is in progress.
      var listenersCount = (ExecutionStateChanged == null) ? 0 : ExecutionStateChanged.GetInvocationList().Length;
      Log.Developer2.Information(nameof(LogExecutionStateChangedEvent), "Sending event autofunction='{0}' state='{1}' progress='{2}' message='{3}' on thread {4} to {5} clients",
        eventArgs.AutofunctionId, eventArgs.ExecutionState, eventArgsProgress, eventArgsMessage, Thread.CurrentThread.ManagedThreadId, listenersCount);
    }

    private void VerifyNotDisposed()
    {
      if (disposed)
      {
        Log.Developer2.Warning(nameof(VerifyNotDisposed), "Calling method while object is disposed.");
        throw new ObjectDisposedException("AutoFunctionsInterface");
      }
    }

    private void StopAnyRunningAutofunction()
    {
      // A new unsignalled event is created on each call. An AutoResetEvent keeps a Set that
      // happens before WaitOne, so a terminal event raised inside Stop is not lost.
      trigger = new AutoResetEvent(false);

      // Subscribed before Stop is called so that an early terminal event still reaches the
      // trigger.
      this.ExecutionStateChanged += OnExecutionStateChanged;

      try
      {
        if (autoFunction != null)
        {
          autoFunction.Stop();

          var timeSpan = TimeSpan.FromSeconds(5);

          // Blocks for at most five seconds. On timeout the routine may still be stored, and only
          // a warning is logged.
          var autofunctionStopped = trigger.WaitOne(timeSpan);

          if (!autofunctionStopped)
          {
            Log.Developer2.Warning(nameof(StopAnyRunningAutofunction), "Waiting for autofunction to finish took more than {0} seconds.", timeSpan.TotalSeconds);
          }
          else
          {
            Log.Developer2.Information(nameof(StopAnyRunningAutofunction), "Autofunction stopped.");
          }
        }
      }
      finally
      {
        // Runs even if Stop throws, so later events do not touch the trigger.
        this.ExecutionStateChanged -= OnExecutionStateChanged;
      }
    }
  }
}
