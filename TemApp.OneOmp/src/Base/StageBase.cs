using Rendario.Applications.Common.Logging;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Types;
using Rendario.Applications.Common.Uec;
using Rendario;
using Rendario.SharedObjects;
using System;
using System.Collections.Generic;
using Core.Shared.Utilities.Dispatchers;
using Core.Shared.Utilities.Interfaces.Dispose;
using Core.Shared.Utilities.Interfaces.Dispatcher;
using Core.Shared.Utilities.Events;
using Core.Shared.Utilities.Extensions;
using Core.Shared.Utilities.Formatters;
using Core.Shared.Utilities.Interfaces;
using Core.Shared.Utilities.Models;
using Core.Shared.Utilities.Tasks;
using TemApp.OneOmp.Interfaces;
using TemApp.OneOmp.IOM4;
using DevInstances = Rendario.Uec.NotificationContextTEMAPPCOMMON.DevInstances;
using DevErrorCodes = Rendario.Uec.NotificationContextTEMAPPCOMMON.DevErrorCodes;

namespace TemApp.OneOmp.Base
{
    /// <summary>
    /// Provides the abstract base class for all stage implementations.
    /// </summary>
    public abstract class StageBase<TIOMIStage> : CacheableModel, IStage
        where TIOMIStage : class
    {
        /// <summary>
        /// Gets the state of the stage. 
        /// </summary>
        protected abstract StageState State { get; }

        /// <summary>
        /// Gets the stage position.
        /// </summary>
        protected abstract StagePosition Position { get; }

        /// <summary>
        /// Gets the interval in seconds in which the position of the stage is checked and the PositionChanged event fired.
        /// </summary>
        protected abstract double MeasurementReadoutInterval { get; }

        /// <summary>
        /// Gets the distance of the specimen holder in the Z-axis that triggers the grid hold feature.
        /// </summary>
        protected abstract double KeepAwayDistance { get; }

        /// <summary>
        /// Gets the field of view of the stage.
        /// </summary>
        protected abstract double StageFov { get; }

        /// <summary>
        /// Gets whether the cable is detected or not.
        /// </summary>
        protected abstract bool IsCableDetected { get; }

        /// <summary>
        /// Gets whether the holder is detected or not.
        /// </summary>
        protected abstract bool IsHolderDetected { get; }

        /// <summary>
        /// Gets whether the stage is in SelectHolder state or not.
        /// </summary>
        protected abstract bool InSelectHolderState { get; }

        /// <summary>
        /// Gets the list of available <see cref="ISpecimenHolder"/>.
        /// </summary>
        protected abstract IEnumerable<ISpecimenHolder> AvailableSpecimenHolders { get; }

        /// <summary>
        /// Gets the list of selectable <see cref="ISpecimenHolder"/>.
        /// </summary>
        protected abstract IEnumerable<ISpecimenHolder> SelectableSpecimenHolders { get; }

        /// <summary>
        /// Gets the currently selected <see cref="ISpecimenHolder"/>.
        /// </summary>
        protected abstract ISpecimenHolder SelectedSpecimenHolder { get; }
        
        /// <summary>
        /// Gets the <see cref="IPiezoStage"/> handle.
        ///</summary>
        protected abstract IPiezoStage PiezoStage { get; }
        
        /// <summary>
        /// Sets whether the cable is connected or not.
        /// </summary>
        protected abstract bool CableConnected { set; }
        
        /// <summary>
        /// Sets whether the holder is inserted or not.
        /// </summary>
        protected abstract bool HolderInserted { set; }

        /// <summary>
        /// Measures the current position of the stage.
        /// </summary>
        /// <returns>The measured stage position.</returns>
        protected abstract StagePosition MeasurePosition();

        /// <summary>
        /// Gets the limits of the axes given by the mask.
        /// </summary>
        /// <param name="axisMask">The axes to get the limits for.</param>
        /// <returns>The range of the axes.</returns>
        protected abstract RangeData<double> GetAxesLimits(StageAxisMask axisMask);

        /// <summary>
        /// Moves the stage to the given position.
        /// </summary>
        /// <param name="newPos">The new position.</param>
        /// <param name="isRelative">Whether the position is relative to the current one.</param>
        /// <param name="movementMask">The axes to move.</param>
        protected abstract void Move(StagePosition newPos, bool isRelative, StageAxisMask movementMask);

        /// <summary>
        /// Moves the stage to the given position with the given speed.
        /// </summary>
        /// <param name="newPos">The new position.</param>
        /// <param name="movementMask">The axes to move.</param>
        /// <param name="speed">The speed of the movement.</param>
        protected abstract void Move(StagePosition newPos, StageAxisMask movementMask, double speed);

        /// <summary>
        /// Starts jogging the given axis.
        /// </summary>
        /// <param name="axisToJog">The axis to jog.</param>
        /// <param name="speed">The jogging speed.</param>
        protected abstract void StartJogging(StageAxisMask axisToJog, double speed);

        /// <summary>
        /// Stops jogging the given axis.
        /// </summary>
        /// <param name="axisThatIsJogging">The axis that is jogging.</param>
        protected abstract void StopJogging(StageAxisMask axisThatIsJogging);

        /// <summary>
        /// Starts the alpha wobbler.
        /// </summary>
        /// <param name="amplitude">The amplitude of the wobbler.</param>
        protected abstract void StartAlphaWobbler(double amplitude);

        /// <summary>
        /// Stops the alpha wobbler.
        /// </summary>
        protected abstract void StopAlphaWobbler();

        /// <summary>
        /// Selects the given specimen holder.
        /// </summary>
        /// <param name="specimenHolder">The specimen holder to select.</param>
        protected abstract void SelectSpecimenHolder(ISpecimenHolder specimenHolder);

        /// <summary>
        /// Gets or sets the logging object.
        /// </summary>
        protected ILogMessage Log { get; set; }

        /// <summary>
        /// Gets the instrument object.
        /// </summary>
        protected IInstrument Instrument { get; }

        /// <summary>
        /// Gets the platform access.
        /// </summary>
        protected IPlatformAccess PlatformAccess { get; }

        /// <summary>
        /// Gets the stage object.
        /// </summary>
        protected TIOMIStage IOMStage { get; }
        
        /// <summary>
        /// These private backing events are exposed only through the explicit IStage
        /// implementations below. Subclasses cannot invoke them directly and must use the Raise
        /// methods.
        /// </summary>
        private event EventHandler<EventArgs<StageState>> StateChanged;
        /// <inheritdoc/>
        event EventHandler<EventArgs<StageState>> IStage.StateChanged { add { StateChanged += value; } remove { StateChanged -= value; } }

        /// <summary>
        /// Event fired when the position of the stage changes.
        /// </summary>
        protected Event<StagePosition> PositionChanged { get; } = "PositionChanged";            
        /// <inheritdoc/>
        event EventHandler<EventArgs<StagePosition>> IStage.PositionChanged { add { PositionChanged.Add(value); } remove { PositionChanged.Remove(value); } }

        private event EventHandler<EventArgs<bool>> CableDetected;
        /// <inheritdoc/>
        event EventHandler<EventArgs<bool>> IStage.CableDetected { add { CableDetected += value; } remove { CableDetected -= value; } }

        /// <summary>
        /// Handlers subscribe through the interface accessors, which forward straight to this
        /// private event.
        /// </summary>
        private event EventHandler<EventArgs<bool>> HolderDetected;
        /// <inheritdoc/>
        event EventHandler<EventArgs<bool>> IStage.HolderDetected { add { HolderDetected += value; } remove { HolderDetected -= value; } }

        private event EventHandler<EventArgs<ISpecimenHolder>> SelectedHolderChanged;
        /// <inheritdoc/>
        event EventHandler<EventArgs<ISpecimenHolder>> IStage.SelectedHolderChanged { add { SelectedHolderChanged += value; } remove { SelectedHolderChanged -= value; } }

        private event EventHandler<EventArgs<bool>> SelectHolder;
        /// <inheritdoc/>
        event EventHandler<EventArgs<bool>> IStage.SelectHolder { add { SelectHolder += value; } remove { SelectHolder -= value; } }

        private event EventHandler<System.EventArgs> ConnectCable;
        /// <inheritdoc/>
        event EventHandler<System.EventArgs> IStage.ConnectCable { add { ConnectCable += value; } remove { ConnectCable -= value; } }

        private event EventHandler<System.EventArgs> RemoveHolder;
        /// <inheritdoc/>
        event EventHandler<System.EventArgs> IStage.RemoveHolder { add { RemoveHolder += value; } remove { RemoveHolder -= value; } }

        /// <summary>
        /// The timestamp is supplied by the subclass when the move ends. Handlers run later on the
        /// event thread, so their own clock may already be past it.
        /// </summary>
        private event EventHandler<EventArgs<DateTime>> MoveFinished;
        /// <inheritdoc/>
        event EventHandler<EventArgs<DateTime>> IStage.MoveFinished { add { MoveFinished += value; } remove { MoveFinished -= value; } }

        /// <summary>
        /// Initializes a new instance of the <see cref="StageBase"/> class.
        /// </summary>
        /// <param name="disposeStack">The dispose stack object.</param>
        /// <param name="instrument">The instrument object.</param>
        ///<param name="platformAccess">The platform access object.</param>
        /// <param name="iomStage">The stage object.</param>
        /// <exception cref="System.ArgumentNullException">When <paramref name="instrument"/> is null.</exception>
        /// <exception cref="System.ArgumentNullException">When <paramref name="platformAccess"/> is null.</exception>
        /// <exception cref="System.ArgumentNullException">When <paramref name="iomStage"/> is null.</exception>
        protected StageBase(IDisposeStack disposeStack, IInstrument instrument, IPlatformAccess platformAccess, TIOMIStage iomStage) : base(disposeStack)
        {
            // All three dependencies are checked before anything is assigned, so a null argument
            // throws before Log is created.
            Instrument = instrument.ThrowWhenNull(nameof(instrument));
            PlatformAccess = platformAccess.ThrowWhenNull(nameof(platformAccess));
            IOMStage = iomStage.ThrowWhenNull(nameof(iomStage));
            // GetType() returns the concrete subclass, so log entries name the derived stage
            // rather than StageBase. Log has a protected setter, so a subclass may replace it
            // after construction.
            Log = new LogMessage(Constants.LogOriginator, GetType());
        }

        /// <summary>
        /// Waits until the stage is ready.
        /// </summary>
        /// <exception cref="StageMoveException">When the stage is not ready until the specified amount of time.</exception>
        protected virtual void WaitForStageReady()
        {
            // Started before the first poll, so both the success and the failure message measure
            // the whole wait.
            var duration = System.Diagnostics.Stopwatch.StartNew();
            var waitingLogged = false;
            if (Retry.RetryUntil(this, x =>
            {
                // State is read once per poll, so the comparison and the logged value come from
                // the same reading. This uses the raw abstract member, not the wrapped
                // IStage.State.
                var state = x.State;
                if (state == StageState.StageReady)
                {
                    // Stopping here freezes the elapsed time at the moment Ready was seen. The
                    // duration in the log then leaves out any time the retry helper spends
                    // afterwards.
                    duration.Stop();

                    // A stage that is already ready on the first poll logs nothing, which keeps
                    // the normal path quiet.
                    if (waitingLogged)
                    {
                        Log.Developer2.Warning(nameof(WaitForStageReady), $"Stage ready after {TimeSpanFormatter.Format(duration.Elapsed)}.");
                    }

                    return true;
                }

                // This warning is written on every poll that sees a state other than Ready, so a
                // long wait writes one line per retry interval.
                Log.Developer2.Warning(nameof(WaitForStageReady), $"Stage is not ready ({state}). Waiting for Ready state.");
                // Records that at least one poll was not ready. The "ready after" message is
                // written only when this is set.
                waitingLogged = true;

                return false;
            },
            Constants.StageReadyTimeout, Constants.StageReadyInterval))
            {
                // Reached when the predicate returned true, meaning Ready was seen within
                // Constants.StageReadyTimeout.
                return;
            }

            // Reached when Ready was never seen. The watch is stopped so the message reports the
            // whole time spent waiting.
            duration.Stop();
            var message = $"Stage not ready after {TimeSpanFormatter.Format(duration.Elapsed)}.";
            Log.Developer2.Warning(nameof(WaitForStageReady), message);
            // The failure is logged before it is thrown, so the timeout is recorded even if a
            // caller swallows the exception.
            throw new StageMoveException(message);
        }

        /// <summary>
        /// Handles the exceptions received during Move operations on the stage.
        /// </summary>
        /// <param name="exception">The received exception.</param>
        /// <returns>Whether the received exception is handled or not.</returns>
        /// <exception cref="StageException">When the position is out of range.</exception>
        protected virtual bool HandleMoveStageException(Exception exception)
        {
            // E_INVALIDARG
            if (exception.HResult == unchecked((int)0x80070057))
            {
                // Out-of-range arguments are thrown as StageException here instead of being
                // reported. The notification below is skipped in this case, so a bad target
                // position never posts a hardware error.
                throw new StageException("Stage position is out of range.");
            }
            // Every other move failure is posted as a hardware error with the full exception text.
            // Returning false tells the caller the exception was not handled.
            UecNotificationService.PostNotification(DevInstances.TEMAPP_COMMON, DevErrorCodes.HW_ERROR, exception.ToString());
            return false;
        }

        /// <summary>
        /// Handles the exceptions received during StartJogging operations on the stage.
        /// </summary>
        /// <param name="exception"> The received exception.</param>
        /// <returns> Whether the received exception is handled or not.</returns>
        protected virtual bool HandleStartJoggingException(Exception exception)
        {
            // Jog start failures have no special case. Each one is posted as a hardware error and
            // reported as not handled, including invalid-argument errors that Move would turn into
            // StageException.
            UecNotificationService.PostNotification(DevInstances.TEMAPP_COMMON, DevErrorCodes.HW_ERROR, exception.ToString());
            return false;
        }

        #region Base implementation of raising events
        /// <summary>
        /// Raises the StateChanged event as an asynchronous task on the dispatcher of the event thread.<para/>
        /// Registered event handlers will run within the dispatcher of the event thread.
        /// </summary>
        /// <param name="stageState">The state of the stage.</param>
        protected void RaiseStateChanged(StageState stageState)
        {
            // Post queues the handler call on the event thread and returns before any handler
            // runs. The state passed in is captured, so handlers see the value from the time of
            // the call even if the stage has changed since.
            PlatformAccess.EventDispatcher.Post(() => { StateChanged?.Invoke(this, new EventArgs<StageState>(stageState)); });
        }

        /// <summary>
        /// Raises the PositionChanged event asynchronously on the dispatcher of the event thread.
        /// Registered event handlers will run within the dispatcher of the event thread.
        /// </summary>
        /// <param name="stagePosition">The position of the stage.</param>
        protected void RaisePositionChanged(StagePosition stagePosition)
        {
            // PositionChanged is an Event<StagePosition> rather than a plain delegate event, so it
            // is raised through the dispatcher's Raise instead of a posted Invoke.
            PlatformAccess.EventDispatcher.Raise(PositionChanged, stagePosition);
        }

        /// <summary>
        /// Raises the CableDetected event asynchronously on the dispatcher of the event thread.
        /// Registered event handlers will run within the dispatcher of the event thread.
        /// </summary>
        /// <param name="value">Whether the cable is detected or not.</param>
        protected void RaiseCableDetected(bool value)
        {
            PlatformAccess.EventDispatcher.Post(() => { CableDetected?.Invoke(this, new EventArgs<bool>(value)); });

        }

        /// <summary>
        /// Raises the HolderDetected event asynchronously on the dispatcher of the event thread.
        /// Registered event handlers will run within the dispatcher of the event thread.
        /// </summary>
        /// <param name="value">Whether the holder is detected or not.</param>
        protected void RaiseHolderDetected(bool value)
        {
            PlatformAccess.EventDispatcher.Post(() => { HolderDetected?.Invoke(this, new EventArgs<bool>(value)); });
        }

        /// <summary>
        /// Raises the RaiseSelectedHolderChanged event asynchronously on the dispatcher of the event thread.
        /// Registered event handlers will run within the dispatcher of the event thread.
        /// </summary>
        ///<param name="specimenHolder">The specimenHolder object.</param>
        protected void RaiseSelectedHolderChanged(ISpecimenHolder specimenHolder)
        {
            PlatformAccess.EventDispatcher.Post(() => { SelectedHolderChanged?.Invoke(this, new EventArgs<ISpecimenHolder>(specimenHolder)); });
        }
        
        /// <summary>
        /// Raises the SelectHolder event asynchronously on the dispatcher of the event thread.
        /// Registered event handlers will run within the dispatcher of the event thread.
        /// </summary>
        ///<param name="value">Whether the stage is in SelectHolder state or not.</param>
        protected void RaiseSelectHolder(bool value)
        {
            PlatformAccess.EventDispatcher.Post(() => { SelectHolder?.Invoke(this, new EventArgs<bool>(value)); });
        }

        /// <summary>
        /// Raises the ConnectCable event asynchronously on the dispatcher of the event thread. Registered event handlers will run within the dispatcher of the event thread.
        /// </summary>
        protected void RaiseConnectCable()
        {
            PlatformAccess.EventDispatcher.Post(() => { ConnectCable?.Invoke(this, System.EventArgs.Empty); });
        }

        /// <summary>
        /// Raises the RemoveHolder event asynchronously on the dispatcher of the event thread.
        /// Registered event handlers will run within the dispatcher of the event thread.
        /// </summary>
        protected void RaiseRemoveHolder()
        {
            PlatformAccess.EventDispatcher.Post(() => { RemoveHolder?.Invoke(this, System.EventArgs.Empty); });
        }

        /// <summary>
        /// Raises the MoveFinished event asynchronously on the dispatcher of the event thread.
        /// Registered event handlers will run within the dispatcher of the event thread.
        /// </summary>
        ///<param name="timestamp">The timestamp of the time the move was finished.</param>
        protected void RaiseMoveFinished(DateTime timestamp)
        {
            PlatformAccess.EventDispatcher.Post(() => { MoveFinished?.Invoke(this, new EventArgs<DateTime>(timestamp)); });
        }
        #endregion

        #region IStage implementation
        /// <summary>
        /// Each IStage member forwards to its protected counterpart inside COMUtils.Try, with
        /// StageException and a message naming the member. Subclasses implement only the protected
        /// members and get this wrapping for free.
        /// </summary>
        StageState IStage.State => COMUtils.Try
            (
                () => State,
                typeof(StageException), x => x.OverrideCOMMessage(nameof(State))
            );

        StagePosition IStage.Position => COMUtils.Try
            (
                () => Position,
                typeof(StageException), x => x.OverrideCOMMessage(nameof(Position))
            );

        double IStage.MeasurementReadoutInterval => COMUtils.Try
            (
                () => MeasurementReadoutInterval,
                typeof(StageException), x => x.OverrideCOMMessage(nameof(MeasurementReadoutInterval))
            );

        double IStage.KeepAwayDistance => COMUtils.Try
            (
                () => KeepAwayDistance,
                typeof(StageException), x => x.OverrideCOMMessage(nameof(KeepAwayDistance))
            );

        /// <summary>
        /// The message names the interface member StageFOV, not the protected StageFov.
        /// </summary>
        double IStage.StageFOV => COMUtils.Try
            (
                () => StageFov,
                typeof(StageException), x => x.OverrideCOMMessage(nameof(IStage.StageFOV))
            );

        bool IStage.IsCableDetected => COMUtils.Try
            (
                () => IsCableDetected,
                typeof(StageException), x => x.OverrideCOMMessage(nameof(IsCableDetected))
            );

        bool IStage.IsHolderDetected => COMUtils.Try
            (
                () => IsHolderDetected,
                typeof(StageException), x => x.OverrideCOMMessage(nameof(IsHolderDetected))
            );

        bool IStage.InSelectHolderState => COMUtils.Try
            (
                () => InSelectHolderState,
                typeof(StageException), x => x.OverrideCOMMessage(nameof(InSelectHolderState))
            );

        /// <summary>
        /// Callers get a read-only copy. They cannot change the subclass's collection, and the
        /// sequence is enumerated anew on every access.
        /// </summary>
        IList<ISpecimenHolder> IStage.AvailableSpecimenHolders => COMUtils.Try
            (
                () => AvailableSpecimenHolders.ToReadOnlyCopy(),
                typeof(StageException), x => x.OverrideCOMMessage(nameof(AvailableSpecimenHolders))
            );

        /// <summary>
        /// As with the available holders, each access returns a new read-only copy.
        /// </summary>
        IList<ISpecimenHolder> IStage.SelectableSpecimenHolders => COMUtils.Try
            (
                () => SelectableSpecimenHolders.ToReadOnlyCopy(),
                typeof(StageException), x => x.OverrideCOMMessage(nameof(SelectableSpecimenHolders))
            );

        ISpecimenHolder IStage.SelectedSpecimenHolder => COMUtils.Try
            (
                () => SelectedSpecimenHolder,
                typeof(StageException), x => x.OverrideCOMMessage(nameof(SelectedSpecimenHolder))
            );

        IPiezoStage IStage.PiezoStage => COMUtils.Try
            (
                () => PiezoStage,
                typeof(StageException), x => x.OverrideCOMMessage(nameof(PiezoStage))
            );

        /// <summary>
        /// The interface exposes this as write-only. The value is passed to the protected setter
        /// inside the same COM wrapping as the getters.
        /// </summary>
        bool IStage.CableConnected
        {
            set
            {
                COMUtils.Try
                (
                    () => CableConnected = value,
                    typeof(StageException), x => x.OverrideCOMMessage(nameof(CableConnected))
                );
            }
        }

        /// <summary>
        /// Like CableConnected, this is write-only and wrapped in COMUtils.Try.
        /// </summary>
        bool IStage.HolderInserted
        {
            set
            {
                COMUtils.Try
                (
                    () => HolderInserted = value,
                    typeof(StageException), x => x.OverrideCOMMessage(nameof(HolderInserted))
                );
            }
        }

        /// <summary>
        /// MeasurePosition is passed as a method group. It is not called until COMUtils.Try runs
        /// it.
        /// </summary>
        StagePosition IStage.MeasurePosition() => COMUtils.Try(MeasurePosition,
                typeof(StageException), x => x.OverrideCOMMessage(nameof(MeasurePosition))
            );

        RangeData<double> IStage.GetAxesLimits(StageAxisMask axisMask) => COMUtils.Try(() => GetAxesLimits(axisMask),
                typeof(StageException), x => x.OverrideCOMMessage(nameof(GetAxesLimits))
            );

        /// <summary>
        /// Both Move overloads share HandleMoveStageException. An out-of-range target throws
        /// StageException from either one.
        /// </summary>
        void IStage.Move(StagePosition newPos, bool isRelative, StageAxisMask movementMask) => COMUtils.Try
        (
            () => Move(newPos, isRelative, movementMask),
            typeof(StageException), x => x.OverrideCOMMessage(nameof(IStage.Move)),
            handleException: HandleMoveStageException
        );

        /// <summary>
        /// This overload has no relative flag; its target position is passed on together with the
        /// speed.
        /// </summary>
        void IStage.Move(StagePosition newPos, StageAxisMask movementMask, double speed) => COMUtils.Try
        (
            () => Move(newPos, movementMask, speed),
            typeof(StageException), x => x.OverrideCOMMessage(nameof(IStage.Move)),
            handleException: HandleMoveStageException
        );

        /// <summary>
        /// Only StartJogging uses HandleStartJoggingException, so start failures are posted as
        /// hardware errors.
        /// </summary>
        void IStage.StartJogging(StageAxisMask axisToJog, double speed) => COMUtils.Try
        (
            () => StartJogging(axisToJog, speed),
            typeof(StageException), x => x.OverrideCOMMessage(nameof(IStage.StartJogging)),
            handleException: HandleStartJoggingException
        );

        /// <summary>
        /// StopJogging, the wobbler calls and holder selection pass no handleException. Their
        /// failures are not posted by this class.
        /// </summary>
        void IStage.StopJogging(StageAxisMask axisThatIsJogging) => COMUtils.Try
        (
            () => StopJogging(axisThatIsJogging),
            typeof(StageException), x => x.OverrideCOMMessage(nameof(IStage.StopJogging))
        );

        void IStage.StartAlphaWobbler(double amplitude) => COMUtils.Try
        (
            () => StartAlphaWobbler(amplitude),
            typeof(StageException), x => x.OverrideCOMMessage(nameof(StartAlphaWobbler))
        );

        void IStage.StopAlphaWobbler() => COMUtils.Try
        (
            StopAlphaWobbler,
            typeof(StageException), x => x.OverrideCOMMessage(nameof(StopAlphaWobbler))
        );

        void IStage.SelectSpecimenHolder(ISpecimenHolder specimenHolder) => COMUtils.Try
        (
            () => SelectSpecimenHolder(specimenHolder),
            typeof(StageException), x => x.OverrideCOMMessage(nameof(SelectSpecimenHolder))
        );
        #endregion
    }
}
