/*
 * Extends the EDX detector with SuperX features: a shutter, segments, a gun lens protector toggle,
 * detector contexts and three events. Each ISuperXDetector member is implemented explicitly and
 * routes through COMUtils.Try with EdxDetectorException, while the real work sits in protected
 * virtual members that subclasses can override. The events live in private fields exposed through
 * explicit add/remove accessors. The Raise methods post the invocation to the EventDispatcher
 * instead of calling handlers directly. The Shutter property is passed to CacheProperty and yields
 * null when the IOM detector has no shutter, and Segments is empty unless overridden.
 */
using Rendario;
using Rendario.Applications.Common.Logging;
using Rendario.Applications.Common.Omp.Interface;
using System;
using System.Collections.Generic;
using System.Linq;
using Core.Shared.Utilities.Extensions;
using TemApp.OneOmp.Base;
using TemApp.OneOmp.Interfaces;
using Core.Shared.Utilities.Interfaces.Dispose;
using TemApp.OneOmp.IOM4.Edx;
using TemApp.OneOmp.IOM4.Extensions;
using IomSuperXDetector = IomAcquisitionEdxRCW.ISuperXDetector;

namespace TemApp.OneOmp.IOM4.SuperX
{
  /// <summary>
  /// Represents the default implementation of
  /// <see cref="ISuperXDetector"/> for IOM Version 4.
  /// </summary>
  public class SuperXDetector : EdxDetector<IomSuperXDetector>, ISuperXDetector
  {
    #region ISuperXDetector

    /// <summary>
    /// Private backing events; subscribers reach them only through the explicit ISuperXDetector
    /// accessors at the end of the class.
    /// </summary>
    private event EventHandler<EventArgs<DetectorInsertionState>> InsertionStateChanged;
    private event EventHandler<EventArgs<double>> ProtectorStartingGunLens;
    private event EventHandler<EventArgs<double>> ProtectorEndingGunLens;
    #endregion ISuperXDetector

    #region Members

    public SuperXDetector(IDisposeStack disposeStack, IPlatformAccess platformAccess, IInstrument instrument, IomSuperXDetector iomSuperXDetector) :
      base(disposeStack, platformAccess, instrument, iomSuperXDetector)
    {
    }

    #region Protected properties

    /// <summary>
    /// Yields null when the IOM detector reports no shutter, so callers of ISuperXDetector.Shutter
    /// must handle null.
    /// </summary>
    protected virtual ISuperXShutter Shutter =>
      CacheProperty(() => IOMEdxDetector.Shutter == null ?
                    (SuperXShutter)null : new SuperXShutter(DisposeStack, Instrument, IOMEdxDetector.Shutter));

    /// <summary>
    /// Empty here; the interface member still returns a read-only copy, so callers get an empty
    /// list rather than null.
    /// </summary>
    protected virtual IEnumerable<ISuperXSegment> Segments => Enumerable.Empty<ISuperXSegment>();

    /// <summary>
    /// Reaches the limiter through two casts on Protector, each of which throws
    /// InvalidCastException if the COM object lacks that interface. Setting true calls Enable and
    /// false calls Disable; the getter asks the device each time.
    /// </summary>
    protected virtual bool IsGunLensProtectorEnabled
    {
      get => ((IomAcquisitionEdxRCW.ISuperXGunLensIntensityLimiter)((IomAcquisitionEdxRCW.ISuperXProtector)IOMEdxDetector.Protector).GunLensIntensityLimiter).IsEnabled;
      set
      {
        if (value)
        {
          ((IomAcquisitionEdxRCW.ISuperXGunLensIntensityLimiter)((IomAcquisitionEdxRCW.ISuperXProtector)IOMEdxDetector.Protector).GunLensIntensityLimiter).Enable();
        }
        else
        {
          ((IomAcquisitionEdxRCW.ISuperXGunLensIntensityLimiter)((IomAcquisitionEdxRCW.ISuperXProtector)IOMEdxDetector.Protector).GunLensIntensityLimiter).Disable();
        }
      }
    }
    #endregion

    #region Protected methods

    protected virtual ISuperXDetectorContext CreateContext()
    {
      // The IOM context is created through the COM dispatcher and wrapped in a
      // SuperXDetectorContext with a true flag.
      var superXDetectorContext = PlatformAccess.COMDispatcher.Invoke(() => IOMEdxDetector.CreateContext());
      return new SuperXDetectorContext(superXDetectorContext, true);
    }

    #endregion Protected methods

    #endregion

    #region Private methods

    protected void RaiseInsertionStateChanged(DetectorInsertionState value)
    {
      // The null check on the event runs when the posted action executes, not at posting time, so
      // handlers added or removed in between are taken into account.
      PlatformAccess.EventDispatcher.Post(() => InsertionStateChanged?.Invoke(this, new EventArgs<DetectorInsertionState>(value)));
    }

    protected void RaiseProtectorStartingGunLens(double value)
    {
      PlatformAccess.EventDispatcher.Post(() => ProtectorStartingGunLens?.Invoke(this, new EventArgs<double>(value)));
    }

    protected void RaiseProtectorEndingGunLens(double value)
    {
      PlatformAccess.EventDispatcher.Post(() => ProtectorEndingGunLens?.Invoke(this, new EventArgs<double>(value)));
    }

    private void OnMaximizeGunLensIntensityCompleted(double gunLensValue)
    {
      RaiseProtectorEndingGunLens(gunLensValue);
    }

    private void OnBeginMaximizeGunLensIntensity(double gunLensValue)
    {
      RaiseProtectorStartingGunLens(gunLensValue);
    }

    private void OnInsertionStateChanged(IomAcquisitionCoreRCW.DetectorInsertionState value)
    {
      // Converts the IOM insertion state to the OMP enum before raising, so subscribers never see
      // the IOM type.
      RaiseInsertionStateChanged(value.ToOmpDetectorInsertionState());
    }

    #endregion

    /// <summary>
    /// Explicit accessors forward to the private event, which keeps the event off the class's
    /// public surface.
    /// </summary>
    event EventHandler<EventArgs<DetectorInsertionState>> ISuperXDetector.InsertionStateChanged
    {
      add => InsertionStateChanged += value;
      remove => InsertionStateChanged -= value;
    }

    event EventHandler<EventArgs<double>> ISuperXDetector.ProtectorStartingGunLens
    {
      add => ProtectorStartingGunLens += value;
      remove => ProtectorStartingGunLens -= value;
    }

    event EventHandler<EventArgs<double>> ISuperXDetector.ProtectorEndingGunLens
    {
      add => ProtectorEndingGunLens += value;
      remove => ProtectorEndingGunLens -= value;
    }

    /// <summary>
    /// EdxDetectorException is passed to COMUtils.Try as the exception type for every
    /// ISuperXDetector member below.
    /// </summary>
    ISuperXDetectorContext ISuperXDetector.CreateContext() => COMUtils.Try<ISuperXDetectorContext>(CreateContext, typeof(EdxDetectorException));

    ISuperXShutter ISuperXDetector.Shutter => COMUtils.Try<ISuperXShutter>(() => Shutter, typeof(EdxDetectorException));

    /// <summary>
    /// ToReadOnlyCopy is called on each access, so every read returns a separate read-only list
    /// built from Segments.
    /// </summary>
    IList<ISuperXSegment> ISuperXDetector.Segments => COMUtils.Try<IList<ISuperXSegment>>(() => Segments.ToReadOnlyCopy(), typeof(EdxDetectorException));

    bool ISuperXDetector.IsGunLensProtectorEnabled
    {
      get => COMUtils.Try<bool>(() => IsGunLensProtectorEnabled, typeof(EdxDetectorException));
      // The assignment expression is the lambda's value, which lets the setter reuse the
      // value-returning Try<bool> overload.
      set => COMUtils.Try<bool>(() => IsGunLensProtectorEnabled = value, typeof(EdxDetectorException));
    }
  }
}
