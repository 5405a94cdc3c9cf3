/*
 * Maps camera parameters onto ICapCameraParameters for binning, fixed readout area and correction
 * mode. For each of these, derived classes implement a read-only list of supported values and a
 * current value that can be read and set. The explicit interface members forward every get and set
 * through COMUtils.Try with CameraDetectorException. The class derives from CacheableModel, which
 * receives the dispose stack passed to the constructor.
 */
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Omp.Interface.Types;
using Core.Shared.Utilities.Extensions;
using Core.Shared.Utilities.Interfaces;
using Core.Shared.Utilities.Interfaces.Dispose;
using Core.Shared.Utilities.Interfaces.Dispatcher;
using Core.Shared.Utilities.Models;
using TemApp.OneOmp.Interfaces.CameraCapabilities;

namespace TemApp.OneOmp.Base
{
  public abstract class CapCameraParametersBase<TIOMICameraParameters> : CacheableModel, ICapCameraParameters
    where TIOMICameraParameters : class
  {
    #region "Overrides capability service"

    /// <summary>
    /// Supported lists are read-only here. Only the current binning, readout area and correction
    /// mode have setters.
    /// </summary>
    protected abstract IResolution[] SupportedBinnings { get; }

    protected abstract IResolution PixelBinning { get; set; }

    protected abstract CameraReadoutArea[] SupportedFixedReadoutAreas { get; }

    protected abstract CameraReadoutArea FixedReadoutArea { get; set; }

    protected abstract CorrectionMode[] SupportedCorrectionModes { get; }

    protected abstract CorrectionMode CorrectionMode { get; set; }

    #endregion

    #region "Access to capability service"

    protected TIOMICameraParameters IOMCameraParameters { get; }

    #endregion

    /// <summary>
    /// The dispose stack is handed to the CacheableModel base first, then the service object is
    /// passed through ThrowWhenNull and stored.
    /// </summary>
    protected CapCameraParametersBase(IDisposeStack disposeStack, TIOMICameraParameters iomCameraParameters)
      : base(disposeStack)
    {
      IOMCameraParameters = iomCameraParameters.ThrowWhenNull(nameof(iomCameraParameters));
    }

    #region "ICapCameraParameters implementation"

    IResolution[] ICapCameraParameters.SupportedBinnings
    {
      get { return COMUtils.Try(() => SupportedBinnings, typeof(CameraDetectorException)); }
    }

    /// <summary>
    /// The setter lambda assigns to the derived PixelBinning inside COMUtils.Try, so a new value
    /// reaches the derived setter only through that call. FixedReadoutArea and CorrectionMode
    /// follow the same pattern.
    /// </summary>
    IResolution ICapCameraParameters.PixelBinning
    {
      get { return COMUtils.Try(() => PixelBinning, typeof(CameraDetectorException)); }
      set { COMUtils.Try(() => PixelBinning = value, typeof(CameraDetectorException)); }
    }

    CameraReadoutArea[] ICapCameraParameters.SupportedFixedReadoutAreas
    {
      get { return COMUtils.Try(() => SupportedFixedReadoutAreas, typeof(CameraDetectorException)); }
    }

    CameraReadoutArea ICapCameraParameters.FixedReadoutArea
    {
      get { return COMUtils.Try(() => FixedReadoutArea, typeof(CameraDetectorException)); }
      set { COMUtils.Try(() => FixedReadoutArea = value, typeof(CameraDetectorException)); }
    }

    CorrectionMode[] ICapCameraParameters.SupportedCorrectionModes
    {
      get { return COMUtils.Try(() => SupportedCorrectionModes, typeof(CameraDetectorException)); }
    }

    CorrectionMode ICapCameraParameters.CorrectionMode
    {
      get { return COMUtils.Try(() => CorrectionMode, typeof(CameraDetectorException)); }
      set { COMUtils.Try(() => CorrectionMode = value, typeof(CameraDetectorException)); }
    }

    #endregion
  }
}
