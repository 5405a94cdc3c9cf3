/*
 * Exposes an acquisition output as an IPipelineSource through ICapAcquisitionOutput. A derived
 * class supplies the Output source and uses the service object stored at construction.
 */
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Omp.Interface.Interface;
using Rendario.Imaging.gen.Pipeline;
using Core.Shared.Utilities.Extensions;

using TemApp.OneOmp.Interfaces;
using TemApp.OneOmp.Interfaces.CameraCapabilities;

namespace TemApp.OneOmp.Base
{
  public abstract class CapAcquisitionOutputBase<TIOMIAcquisitionOutput> : ICapAcquisitionOutput
    where TIOMIAcquisitionOutput : class
  {
    #region "Overrides capability service"

    protected abstract IPipelineSource Output { get; }

    #endregion

    #region "Access to capability service"

    protected TIOMIAcquisitionOutput IOMAcquisitionOutput { get; }

    #endregion

    protected CapAcquisitionOutputBase(TIOMIAcquisitionOutput iomAcquisitionOutput)
    {
      IOMAcquisitionOutput = iomAcquisitionOutput.ThrowWhenNull(nameof(iomAcquisitionOutput));
    }

    #region "ICapAcquisitionOutput implementation"

    /// <summary>
    /// Callers holding the interface reach the derived Output only through COMUtils.Try with
    /// CameraDetectorException.
    /// </summary>
    IPipelineSource ICapAcquisitionOutput.Output
    {
      get { return COMUtils.Try(() => Output, typeof(CameraDetectorException)); }
    }

    #endregion
  }
}
