/*
 * Adapts the IOM4 fluorescent screen to ScreenBase. It reads the main and small screen positions,
 * reports the screen current and moves the screen. The current is reported from either the last
 * measured value or a fresh measurement, using the calibrated value when available and the raw
 * value otherwise. Setting the position first reads the current position, so it can block while
 * that read polls.
 */
using Rendario.Applications.Common.Logging;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Types;
using System;
using System.Threading.Tasks;
using TemApp.OneOmp.Base;
using TemApp.OneOmp.Extensions;
using TemApp.OneOmp.IOM4.Extensions;
using TemApp.OneOmp.Interfaces;
using Core.Shared.Utilities.Interfaces;

using Core.Shared.Utilities.Interfaces.Dispose;
using Core.Shared.Utilities.Interfaces.Dispatcher;
using IomFluScreen = IomFluscreenRCW.IFluScreen2;

namespace TemApp.OneOmp.IOM4
{
  /// <summary>
  /// Represents the default implementation of <see cref="IScreen"/> for IOM Version 4.
  /// </summary>
  public class Screen : ScreenBase<IomFluScreen>
  {
    #region ScreenBase
    protected override ScreenPosition ScreenPosition
    {
      get
      {
        // The getter blocks the calling thread, polling at ScreenPollingInterval for as long as
        // the insertion state does not convert to a defined position.
        ScreenPosition? result = null;

        do
        {
          result = IOMScreen.GetInsertionState().ToOmpScreenPosition();

          if (!result.HasValue)
          {
            // you need to wait until IOM updated IomFluscreenRCW.enScreenInsertionState_e as it is not defined as void type
            Task.Delay(Constants.ScreenPollingInterval).Wait();
          }
        }
        while (!result.HasValue);

        return result.Value;
      }
    }

    protected override SmallScreenPosition SmallScreenPosition => IOMScreen.GetSmallScreenInsertionState().ToOmpSmallScreenPosition();

    protected override double ScreenCurrent
    {
      get
      {
        var iomScreenCurrent = IOMScreen.LastMeasuredScreenCurrent;
        // Uses the calibrated current when the reading is calibrated; otherwise the raw current is
        // returned in the same double.
        return iomScreenCurrent.IsCalibrated ? iomScreenCurrent.CalibratedScreenCurrent : iomScreenCurrent.RawScreenCurrent;
      }
    }
    #endregion

    #region Constructors

    public Screen(IDisposeStack disposeStack, IPlatformAccess platformAccess, IInstrument instrument, IomFluScreen iomScreen)
      : base(disposeStack, platformAccess, instrument, iomScreen)
    {

    }

    #endregion

    /// <summary>
    /// Unlike ScreenCurrent, which reuses the last reading, this triggers a new measurement before
    /// choosing the calibrated or raw value.
    /// </summary>
    protected override double MeasureScreenCurrent()
    {
      var iomScreenCurrent = IOMScreen.MeasureScreenCurrent();
      return iomScreenCurrent.IsCalibrated ? iomScreenCurrent.CalibratedScreenCurrent : iomScreenCurrent.RawScreenCurrent;
    }

    /// <summary>
    /// Nothing is sent when the requested position equals the current one. Raised maps to Retract
    /// and every other value to Insert; for example, a lowered request on a raised screen calls
    /// Insert.
    /// </summary>
    protected override void SetScreenPosition(ScreenPosition pos)
    {
      var currentPos = this.ScreenPosition;
      if (pos == currentPos)
      {
        return;
      }
      else if (pos == ScreenPosition.Raised)
      {
        IOMScreen.Retract();
      }
      else
      {
        IOMScreen.Insert();
      }
    }

  }
}
