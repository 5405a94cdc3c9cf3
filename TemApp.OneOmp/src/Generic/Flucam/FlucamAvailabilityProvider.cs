/*
 * Reports whether FluCam is offered, based on a boolean application setting read through the
 * config helper. When the helper returns null, FluCam counts as available.
 */
using System.Diagnostics.CodeAnalysis;

using Rendario.Applications.Common.Omp.Interface;

namespace TemApp.OneOmp.Generic.Flucam
{
    public class FlucamAvailabilityProvider : IFlucamAvailabilityProvider
    {
        #region Properties

        private IConfigHelper ConfigHelper { get; }

        #endregion

        #region Constructor

        public FlucamAvailabilityProvider(IConfigHelper configHelper)
        {
            ConfigHelper = configHelper;
        }

        #endregion

        #region Implementation of IFlucamAvailabilityProvider

        /// <summary>
        /// Virtual so a subclass can override it; the explicit interface member below only forwards
        /// here.
        /// </summary>
        [ExcludeFromCodeCoverage(Justification = "OMP mock will be better")]
        protected virtual bool IsAvailable => ConfigHelper.GetBoolFromAppSettings(Constants.ShowFlucamKey) ?? true;

        bool IFlucamAvailabilityProvider.IsAvailable => IsAvailable;
        
        #endregion
    }
}
