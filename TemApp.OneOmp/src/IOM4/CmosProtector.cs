/*
 * Wraps the platform CMOS protector for the common model: the base class holds the platform
 * object, and GetState reads its state and converts it with the ToOmpCmosProtectorState extension.
 */
using IomAcquisitionCameraRCW;
using Rendario.Applications.Common.Omp.Interface;
using Core.Shared.Utilities.Interfaces;
using Core.Shared.Utilities.Interfaces.Dispose;
using Core.Shared.Utilities.Interfaces.Dispatcher;
using TemApp.OneOmp.Base;
using TemApp.OneOmp.IOM4.Extensions;
using TemApp.OneOmp.Interfaces;
using ICmosProtector = IomAcquisitionCameraRCW.ICmosProtector;

namespace TemApp.OneOmp.IOM4
{
    /// <summary>
    /// Wraps the platform's CMOS protector and converts its state into the common model's
    /// CmosProtectorState.
    /// </summary>
    public class CmosProtector : CmosProtectorBase<ICmosProtector>
    {
        /// <summary>
        /// Only hands its arguments to the base class, from which IOMCmosProtector comes.
        /// </summary>
        public CmosProtector(IDisposeStack disposeStack, IPlatformAccess platformAccess, IInstrument instrument, ICmosProtector iomCmosProtector)
            : base(disposeStack, platformAccess, instrument, iomCmosProtector)
        {
        }
        
        protected override CmosProtectorState GetState()
        {
            // Nothing here caches the state, so each call queries the platform again.
            return IOMCmosProtector.GetState().ToOmpCmosProtectorState();
        }
    }
}
