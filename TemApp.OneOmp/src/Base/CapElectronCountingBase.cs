/*
 * Wraps an electron-counting service object as ICapElectronCounting. The optimal conversion range
 * and the enabled flag are forwarded to derived implementations through COMUtils.Try with
 * CameraDetectorException.
 */
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Omp.Interface.Interface;
using Rendario.Applications.Common.Types;
using Core.Shared.Utilities.Extensions;
using TemApp.OneOmp.Interfaces.CameraCapabilities;

namespace TemApp.OneOmp.Base
{
  public abstract class CapElectronCountingBase<TIOMIElectronCounting> : ICapElectronCounting
    where TIOMIElectronCounting : class
  {
    #region "Overrides capability service"

    /// <summary>
    /// Read-only through the interface, while Enabled can be both read and written.
    /// </summary>
    protected abstract RangeData<double> OptimalConversionRange { get; }

    protected abstract bool Enabled { get; set; }

    #endregion

    #region "Access to capability service"

    protected TIOMIElectronCounting IOMElectronCounting { get; }

    #endregion

    /// <summary>
    /// Unlike the factory bases, this takes no dispose stack. Only the service object is passed
    /// through ThrowWhenNull and kept.
    /// </summary>
    protected CapElectronCountingBase(TIOMIElectronCounting iomElectronCounting)
    {
      IOMElectronCounting = iomElectronCounting.ThrowWhenNull(nameof(iomElectronCounting));
    }

    #region "ICapElectronCounting implementation"

    RangeData<double> ICapElectronCounting.OptimalConversionRange
    {
      get { return COMUtils.Try(() => OptimalConversionRange, typeof(CameraDetectorException)); }
    }

    bool ICapElectronCounting.Enabled
    {
      get { return COMUtils.Try(() => Enabled, typeof(CameraDetectorException)); }
      set { COMUtils.Try(() => Enabled = value, typeof(CameraDetectorException)); }
    }

    #endregion
  }
}
