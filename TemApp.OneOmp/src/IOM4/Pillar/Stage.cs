/*
 * Adapts a COM stage to the StageBase contract, converting state, position and holder data to the
 * shared types through extension methods. Moves wait for the stage to be ready before and after
 * each COM call and then raise a move-finished event. COM events are forwarded as base events. The
 * constructor caches the keep-away distance first and then subscribes to state changes; COM
 * position events are attached only while PositionChanged has handlers. Some values are cached by
 * name, while others are read live from COM on each access.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Types;
using Rendario.SharedObjects;
using IomStageRCW;
using Core.Shared.Utilities.Events;
using Core.Shared.Utilities.Extensions;
using Core.Shared.Utilities.Interfaces;
using Core.Shared.Utilities.Interfaces.Dispose;
using Core.Shared.Utilities.Interfaces.Dispatcher;
using TemApp.OneOmp.Base;
using TemApp.OneOmp.Interfaces;
using TemApp.OneOmp.IOM4.Extensions;
using StageState = Rendario.Applications.Common.Omp.Interface.StageState;
using StagePosition = Rendario.SharedObjects.StagePosition;
using SpecimenHolder = Rendario.Applications.Common.Omp.Interface.SpecimenHolder;
using ISpecimenHolder = Rendario.Applications.Common.Omp.Interface.ISpecimenHolder;
using IStage = IomStageRCW.IStage;
using IPiezoStage = Rendario.Applications.Common.Omp.Interface.IPiezoStage;

namespace TemApp.OneOmp.IOM4.Pillar
{
    public class Stage : StageBase<IStage>
    {
        /// <summary>
        /// The stage cast to its COM event interface. It is set once in the constructor and used to
        /// attach the StateChanged and PositionChanged handlers.
        /// </summary>
        private IStageEvents_Event IOMStageEvents { get; }

        /// <inheritdoc />
        protected override StageState State
        {
            get { return IOMStage.State.ToOmpStageState(); }
        }

        /// <inheritdoc />
        protected override StagePosition Position
        {
            get { return IOMStage.Position.ToOmpStagePosition(); }
        }

        /// <inheritdoc />
        protected override double MeasurementReadoutInterval
        {
            // Always reports 0.
            get { return 0; }
        }

        /// <inheritdoc />
        protected override double KeepAwayDistance
        {
            get
            {
                // The factory throws, so a read only succeeds once InitializeKeepAwayDistance has
                // stored a value under this key. The constructor stores one on every path, so
                // reads after construction return the cached value unless it is invalidated.
                return CacheProperty<double>(
                    () => { throw new InvalidOperationException("You need to call InitializeKeepAwayDistance()"); },
                    nameof(KeepAwayDistance));
            }
        }

        /// <inheritdoc />
        protected override double StageFov => Constants.DefaultStageFieldOfView;

        /// <inheritdoc />
        protected override bool IsCableDetected => IOMStage.IsCableDetected;

        /// <inheritdoc />
        protected override bool IsHolderDetected => IOMStage.IsHolderDetected;

        /// <inheritdoc />
        protected override bool InSelectHolderState => IOMStage.InSelectHolderState;

        /// <inheritdoc />
        protected override IEnumerable<ISpecimenHolder> AvailableSpecimenHolders
        {
            get
            {
                // Built once and cached. SelectableSpecimenHolders, below, instead queries COM
                // again each time it is enumerated.
                return CacheProperty(
                    () =>
                    {
                        var availableSpecimenHolders = new List<SpecimenHolder>();
                        foreach (var specimenHolder in IOMStage.AvailableSpecimenHolders.Cast<IomStageRCW.SpecimenHolder>())
                        {
                            availableSpecimenHolders.Add(new SpecimenHolder(specimenHolder.Name,
                                specimenHolder.Type.ToOmpHolder(),
                                specimenHolder.AxisType.ToOmpHolderAxisType(),
                                specimenHolder.AxisMovement.ToOmpHolderAxisMovement()));
                        }
                        return availableSpecimenHolders;
                    },
                    nameof(AvailableSpecimenHolders));
            }
        }

        /// <inheritdoc />
        protected override IEnumerable<ISpecimenHolder> SelectableSpecimenHolders
        {
            get
            {
                // Because this is an iterator, COM is queried only when the result is enumerated,
                // and again on each new enumeration.
                foreach (var specimenHolder in IOMStage.SelectableSpecimenHolders.Cast<IomStageRCW.SpecimenHolder>())
                {
                    yield return new SpecimenHolder(specimenHolder.Name,
                        specimenHolder.Type.ToOmpHolder(),
                        specimenHolder.AxisType.ToOmpHolderAxisType(),
                        specimenHolder.AxisMovement.ToOmpHolderAxisMovement());
                }
            }
        }

        /// <inheritdoc />
        protected override ISpecimenHolder SelectedSpecimenHolder
        {
            get
            {
                // Read fresh from COM on each access, and a new SpecimenHolder is built each time,
                // so two reads never return the same instance.
                var specimenHolder = IOMStage.SelectedSpecimenHolder;
                return new SpecimenHolder(specimenHolder.Name,
                    specimenHolder.Type.ToOmpHolder(),
                    specimenHolder.AxisType.ToOmpHolderAxisType(),
                    specimenHolder.AxisMovement.ToOmpHolderAxisMovement());
            }
        }

        /// <inheritdoc />
        protected override IPiezoStage PiezoStage
        {
            get
            {
                return CacheProperty(() =>
                {
                    // The configuration check sits inside the cached factory and throws, so
                    // nothing is stored and every read throws again. Otherwise a single PiezoStage
                    // is created on the same dispose stack and reused.
                    if (Instrument.Configuration.CompuStagePiezoConfiguration ==
                        CompuStagePiezoConfiguration.NotPresent)
                    {
                        throw new StageException("Piezo stage not supported in the installed instrument configuration.");
                    }
                    return new PiezoStage(DisposeStack, PlatformAccess, Instrument, IOMStage.PiezoStage);
                }, nameof(PiezoStage));
            }
        }

        /// <inheritdoc />
        protected override bool HolderInserted { set { IOMStage.HolderInserted = value; } }

        /// <inheritdoc />
        protected override bool CableConnected { set { IOMStage.CableConnected = value; } }

        public Stage(IDisposeStack disposeStack, IInstrument instrument, IPlatformAccess platformAccess, IStage iomStage)
                : base(disposeStack, instrument, platformAccess, iomStage)
        {
            // Order matters: the keep-away distance must be cached before anything reads it, and
            // IOMStageEvents must be set before SubscribeToEvents attaches handlers to it.
            InitializeKeepAwayDistance(platformAccess.ConfigHelper);
            // The cast result goes through ThrowWhenNull with this label before it is stored.
            IOMStageEvents = iomStage.As<IStageEvents_Event>().ThrowWhenNull("IOMIStageEvents");
            SubscribeToEvents();
        }

        /// <inheritdoc />
        protected override StagePosition MeasurePosition()
        {
            return IOMStage.MeasurePosition().ToOmpStagePosition();
        }

        /// <inheritdoc />
        protected override RangeData<double> GetAxesLimits(StageAxisMask axisMask)
        {
            // Beta limits are only available when the selected holder's axis type is eucentric
            // tilt rotation; any other holder raises ArgumentException before the axis parameters
            // are requested.
            if (axisMask == StageAxisMask.Beta && 
                IOMStage.SelectedSpecimenHolder.AxisType != enHolderAxisType.enHolderAxisType_EucentricTiltRotation)
            {
                throw new ArgumentException("No motorized Beta axis present.");
            }
            // Declared outside the try so the finally block can release the axis-parameter COM
            // object after the limits are read, including when reading them throws.
            IIStageAxisParams params_ = null;
            try
            {
                var iomStageAxis = axisMask.ToIomStageAxis();
                params_ = IOMStage.get_AxisParams(iomStageAxis);
                double min, max;
                params_.GetPositionMinMax(out min, out max);

                return new RangeData<double>(min, max);
            }
            finally
            {
                params_.ReleaseComObject();
            }
        }

        /// <inheritdoc />
        protected override void Move(StagePosition newPos, bool isRelative, StageAxisMask movementMask)
        {
            // The converted position is disposed at the end of the using block, after the move has
            // returned.
            using (var pos = newPos.ToIomStagePosition())
            {
                // Read once, before the move. In the relative case all five axes are offset from
                // it, whatever the mask says. For example, a current X of 1.0e-5 plus a requested
                // 2.0e-6 gives an absolute X of 1.2e-5.
                var currentPos = IOMStage.Position.ToOmpStagePosition();
                if (isRelative)
                {
                    // ReSharper disable once UseObjectOrCollectionInitializer
                    pos.Object.x = pos.Object.x + currentPos.X;
                    // ReSharper disable once UseObjectOrCollectionInitializer
                    pos.Object.y = pos.Object.y + currentPos.Y;
                    // ReSharper disable once UseObjectOrCollectionInitializer
                    pos.Object.z = pos.Object.z + currentPos.Z;
                    // ReSharper disable once UseObjectOrCollectionInitializer
                    pos.Object.a = pos.Object.a + currentPos.A;
                    // ReSharper disable once UseObjectOrCollectionInitializer
                    pos.Object.b = pos.Object.b + currentPos.B;
                }
                // Sends one absolute move covering every axis in the mask.
                MoveWhenReady(pos.Object, movementMask);
            }
        }

        /// <inheritdoc />
        protected override void Move(StagePosition newPos, StageAxisMask movementMask, double speed)
        {
            // Speed must lie in (0, 1]. For example, 0.5 and 1 are accepted, while 0 and 1.5
            // throw.
            if (speed <= 0)
            {
                throw new ArgumentException("Move with speed <= 0 not allowed.", nameof(speed));
            }
            if (speed > 1)
            {
                throw new ArgumentException("Move with speed > 1 not allowed.", nameof(speed));
            }
            using (var pos = newPos.ToIomStagePosition())
            {
                // Axes move one at a time in the fixed order B, A, Z, Y, X. Each axis gets its own
                // wait-move-wait sequence and its own MoveFinished event, so a mask with three
                // axes raises three events.
                if ((movementMask & StageAxisMask.Beta) == StageAxisMask.Beta)
                {
                    // ReSharper disable once BitwiseOperatorOnEnumWithoutFlags
                    MoveWhenReady(enStageAxis.enStageAxisB, pos.Object, speed);
                }
                if ((movementMask & StageAxisMask.Alpha) == StageAxisMask.Alpha)
                {
                    MoveWhenReady(enStageAxis.enStageAxisA, pos.Object, speed);
                }
                if ((movementMask & StageAxisMask.Z) == StageAxisMask.Z)
                {
                    MoveWhenReady(enStageAxis.enStageAxisZ, pos.Object, speed);
                }
                if ((movementMask & StageAxisMask.Y) == StageAxisMask.Y)
                {
                    MoveWhenReady(enStageAxis.enStageAxisY, pos.Object, speed);
                }
                if ((movementMask & StageAxisMask.X) == StageAxisMask.X)
                {
                    MoveWhenReady(enStageAxis.enStageAxisX, pos.Object, speed);
                }
            }
        }

        /// <inheritdoc />
        protected override void StartJogging(StageAxisMask axisToJog, double speed)
        {
            // Passes the mask and speed straight to COM; unlike the speed-based Move, no speed
            // range is checked here.
            IOMStage.StartJoggingAxis(axisToJog.ToIomStageAxis(), speed);
        }

        /// <inheritdoc />
        protected override void StopJogging(StageAxisMask axisThatIsJogging)
        {
            IOMStage.StopJoggingAxis(axisThatIsJogging.ToIomStageAxis());
        }

        /// <inheritdoc />
        protected override void StartAlphaWobbler(double amplitude)
        {
            IOMStage.StartAlphaWobbler(amplitude);
        }

        /// <inheritdoc />
        protected override void StopAlphaWobbler()
        {
            IOMStage.StopAlphaWobbler();
        }

        /// <inheritdoc />
        protected override void SelectSpecimenHolder(ISpecimenHolder specimenHolder)
        {
            // Matches by name using invariant-culture, case-insensitive comparison, and selects
            // the first match. If nothing matches, including when the list is empty,
            // StageException is thrown.
            var specimenSelected = false;
            foreach (var holder in IOMStage.SelectableSpecimenHolders.Cast<IomStageRCW.SpecimenHolder>())
            {
                if (string.Equals(holder.Name, specimenHolder.Name, StringComparison.InvariantCultureIgnoreCase))
                {
                    IOMStage.SelectSpecimenHolder(holder);
                    specimenSelected = true;
                    break;
                }
            }
            if (!specimenSelected)
            {
                throw new StageException("Specimen holder is not in the list of selectable holders.");
            }
        }

        protected virtual void MoveWhenReady(IomStageRCW.StagePosition stagePosition, StageAxisMask movementMask)
        {
            // Waiting before the call makes the move start from a ready stage. Waiting after it
            // makes MoveFinished fire only once the stage is ready again, stamped with local time.
            WaitForStageReady();
            IOMStage.Move(stagePosition, (int)movementMask);
            WaitForStageReady();
            RaiseMoveFinished(DateTime.Now);
        }

        protected virtual void MoveWhenReady(enStageAxis stageAxis, IomStageRCW.StagePosition stagePosition, double speed)
        {
            WaitForStageReady();
            // Same wait-move-wait sequence as the mask overload, but moves one axis at the given
            // speed fraction.
            IOMStage.MoveWithSpeed(stagePosition, stageAxis, speed);
            WaitForStageReady();
            RaiseMoveFinished(DateTime.Now);
        }

        private void InitializeKeepAwayDistance(IConfigHelper configHelper)
        {
            // Invalidated first so a fresh value is stored. On each path CacheProperty stores its
            // factory's value and returns it, and that returned value is what gets logged.
            InvalidateCacheProperty(nameof(KeepAwayDistance));
            var keepAwayDistance = configHelper.GetDoubleFromAppSettings(Constants.AppSettingsKeepAwayDistanceConfigKey);

            // A missing setting falls back to the default.
            if (keepAwayDistance == null)
            {
                Log.Developer2.Information("No keep away distance found in configuration. Using default value {0:G5}",
                    CacheProperty(() => Constants.DefaultKeepAwayDistance, nameof(KeepAwayDistance)));
                return;
            }
            // Accepts 2e-5 to 2e-4 inclusive. For example, a configured 1e-4 is used, while 3e-4
            // or 1e-5 falls back to the default.
            if (keepAwayDistance >= 0.00002 && keepAwayDistance <= 0.0002)
            {
                Log.Developer2.Information("Keep away distance taken from configuration: {0:G5}",
                    CacheProperty(() => keepAwayDistance.Value, nameof(KeepAwayDistance)));
                return;
            }
            // The default is cached first here, so the CacheProperty call in the log message below
            // returns that stored value.
            CacheProperty(() => Constants.DefaultKeepAwayDistance, nameof(KeepAwayDistance));
            Log.Developer2.Information("Keep away distance from configuration ({0:G5}) is outside limits. Using default value {1:G5}",
                keepAwayDistance,
                CacheProperty(() => Constants.DefaultKeepAwayDistance, nameof(KeepAwayDistance)));
        }

        private void SubscribeToEvents()
        {
            // Each Associate result pairs an add with its matching remove and is pushed onto the
            // dispose stack for teardown.
            DisposeStack.Push(PositionChanged
                .Associate(x => x.HandlersCountChanged += OnPositionChangedHandlersCountChanged,
                        x => x.HandlersCountChanged -= OnPositionChangedHandlersCountChanged)
                );
            DisposeStack.Push(IOMStageEvents
                .Associate(x => x.StateChanged += OnStateChanged,
                        x => x.StateChanged -= OnStateChanged)
                );
        }

        /// <summary>
        /// The server's position events are only listened to while someone listens to PositionChanged.
        /// </summary>
        private void OnPositionChangedHandlersCountChanged(int handlersCount)
        {
            // The flag keeps the COM PositionChanged handler attached at most once. It is added
            // when the handler count rises above zero and removed when the count drops back to
            // zero.
            if (handlersCount > 0 && !isListeningToPosition)
            {
                IOMStageEvents.PositionChanged += OnPositionChanged;
                isListeningToPosition = true;
            }
            else if (handlersCount == 0 && isListeningToPosition)
            {
                IOMStageEvents.PositionChanged -= OnPositionChanged;
                isListeningToPosition = false;
            }
        }

        /// <summary>
        /// True while OnPositionChanged is attached to the COM stage's PositionChanged event.
        /// </summary>
        private bool isListeningToPosition;

        private void OnRemoveHolder()
        {
            RaiseRemoveHolder();
        }

        private void OnConnectCable()
        {
            RaiseConnectCable();
        }

        private void OnSelectHolder(bool state)
        {
            RaiseSelectHolder(state);
        }

        private void OnSelectedHolderChanged(string name)
        {
            // The name argument is not used; the holder is read again from COM so the raised event
            // carries the full holder data.
            RaiseSelectedHolderChanged(SelectedSpecimenHolder);
        }

        private void OnStateChanged(enStageState state)
        {
            // Converts the COM state enum to the shared StageState before raising.
            RaiseStateChanged(state.ToOmpStageState());
        }

        private void OnHolderDetected(bool state)
        {
            RaiseHolderDetected(state);
        }

        private void OnCableDetected(bool state)
        {
            RaiseCableDetected(state);
        }

        private void OnPositionChanged(IomStageRCW.StagePosition position)
        {
            // Converts the COM position to the shared StagePosition before raising.
            RaisePositionChanged(position.ToOmpStagePosition());
        }
    }
}
