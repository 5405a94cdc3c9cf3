/*
 * Adapts an acquisition-side IParameterValidation to the shared base by delegating Revise to the
 * wrapped object.
 */
using Iom4AcquisitionRCW;
using TemApp.OneOmp.Base;

namespace TemApp.OneOmp.IOM4.CameraCapabilities
{
    public class CapParameterValidation : CapParameterValidationBase<IParameterValidation>
    {
        public CapParameterValidation(IParameterValidation iomParameterValidation) : base(iomParameterValidation)
        {
        }

        protected override bool Revise()
        {
            return IOMParameterValidation.Revise();
        }
    }
}
