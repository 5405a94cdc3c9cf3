/*
 * Adapts the IOM vibration isolation COM object to the OMP interface. State converts the device's
 * current state on each read. The constructor subscribes to the device's StateChanged event so
 * that each change is converted and passed to the base class's RaiseStateChanged. The subscription
 * is pushed onto the DisposeStack together with its matching unsubscription.
 */
using Rendario.Applications.Common.Logging;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Types;
using Core.Shared.Utilities.Extensions;
using TemApp.OneOmp.Base;
using TemApp.OneOmp.Extensions;
using TemApp.OneOmp.IOM4.Extensions;
using TemApp.OneOmp.Interfaces;
using Core.Shared.Utilities.Interfaces;

using Core.Shared.Utilities.Interfaces.Dispose;
using Core.Shared.Utilities.Interfaces.Dispatcher;
namespace TemApp.OneOmp.IOM4
{
  /// <summary>
  /// Represents the default implementation of <see cref="IIntegratedVibrationIsolationSystem"/>.
  /// </summary>
  public class IntegratedVibrationIsolationSystem : IntegratedVibrationIsolationSystemBase<IomIVISRCW.IIVIS>
  {
    #region members

    #region Constructors

    public IntegratedVibrationIsolationSystem(IDisposeStack disposeStack, IPlatformAccess platformAccess, IInstrument instrument, IomIVISRCW.IIVIS iomIntegratedVibrationIsolationSystem)
      : base(disposeStack, platformAccess, instrument, iomIntegratedVibrationIsolationSystem)
    {
      // Construction throws when the COM object does not expose the events interface, so no
      // instance exists without a state change subscription.
      var ivisEvents = iomIntegratedVibrationIsolationSystem.As<IomIVISRCW.IIVISEvents_Event>().ThrowWhenNull("IOMIIVISEvents");
      SubscribeToEvents(ivisEvents);
    }

    #endregion

    #endregion

    #region IIntegratedVibrationIsolationSystem

    protected override IvisState State => IOMIntegratedVibrationIsolationSystem.State.ToOmpIvisState();

    #endregion

    #region private methods
    private void SubscribeToEvents(IomIVISRCW.IIVISEvents_Event events)
    {
      // Associate pairs the handler's add with its remove, and the pair goes onto DisposeStack so
      // the handler can be detached when that stack is unwound.
      DisposeStack.Push(events.Associate(e => e.StateChanged += OnStateChanged, e => e.StateChanged -= OnStateChanged));
    }

    private void OnStateChanged(IomIVISRCW.enIVISState val)
    {
      RaiseStateChanged(val.ToOmpIvisState());
    }


    #endregion private methods
  }
}
