/*
 * Adapts an acquisition-control service object of any reference type to ICapAcquisitionControl.
 * Derived classes implement the protected abstract State, Start, Stop, Abort, Wait and
 * WaitForOffloadingFinishedAsync members. The explicit interface members forward to them, routing
 * each call through COMUtils.Try with CameraDetectorException, except the offloading wait, which
 * is returned directly.
 */
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Omp.Interface.Interface;
using System.Threading.Tasks;
using Core.Shared.Utilities.Extensions;
using TemApp.OneOmp.Interfaces;
using TemApp.OneOmp.Interfaces.CameraCapabilities;

namespace TemApp.OneOmp.Base
{
  public abstract class CapAcquisitionControlBase<TIOMIAcquisitionControl> : ICapAcquisitionControl
    where TIOMIAcquisitionControl : class
  {
    #region "Overrides capability service"

    protected abstract ServerTaskState State { get; }

    protected abstract void Start();
    protected abstract void Stop();
    protected abstract void Abort();
    protected abstract void Wait();

    protected abstract Task<string[]> WaitForOffloadingFinishedAsync();

    #endregion

    #region "Access to capability service"

    /// <summary>
    /// Service object given at construction. It has no setter, so it stays the same for the
    /// object's lifetime, and derived classes reach it through this property.
    /// </summary>
    protected TIOMIAcquisitionControl IOMAcquisitionControl { get; }

    #endregion

    protected CapAcquisitionControlBase(TIOMIAcquisitionControl iomAcquisitionControl)
    {
      IOMAcquisitionControl = iomAcquisitionControl.ThrowWhenNull(nameof(iomAcquisitionControl));
    }

    #region "ICapAcquisitionControl implementation"

    /// <summary>
    /// Callers holding the interface reach the derived State only through this wrapper.
    /// </summary>
    ServerTaskState ICapAcquisitionControl.State
    {
      get { return COMUtils.Try(() => State, typeof(CameraDetectorException)); }
    }

    void ICapAcquisitionControl.Start()
    {
      COMUtils.Try(() => Start(), typeof(CameraDetectorException));
    }

    void ICapAcquisitionControl.Stop()
    {
      COMUtils.Try(() => Stop(), typeof(CameraDetectorException));
    }

    void ICapAcquisitionControl.Abort()
    {
      COMUtils.Try(() => Abort(), typeof(CameraDetectorException));
    }

    void ICapAcquisitionControl.Wait()
    {
      COMUtils.Try(() => Wait(), typeof(CameraDetectorException));
    }

    /// <summary>
    /// Unlike the other members, this task is returned without going through COMUtils.Try, so
    /// anything the derived method throws or faults with reaches the caller as it is.
    /// </summary>
    Task<string[]> ICapAcquisitionControl.WaitForOffloadingFinishedAsync()
    {
      return WaitForOffloadingFinishedAsync();
    }

    #endregion
  }
}
