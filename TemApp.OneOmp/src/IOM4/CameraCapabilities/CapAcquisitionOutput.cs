/*
 * Binds the shared acquisition-output base to the IOM4 IAcquisitionOutput, exposing the COM Output
 * object through an As cast to the imaging pipeline source interface.
 */
using Core.Shared.Utilities.Extensions;
using TemApp.OneOmp.Base;
using IAcquisitionOutput = Iom4AcquisitionRCW.IAcquisitionOutput;

namespace TemApp.OneOmp.IOM4.CameraCapabilities
{
    public class CapAcquisitionOutput : CapAcquisitionOutputBase<IAcquisitionOutput>
    {
        protected override Rendario.Imaging.gen.Pipeline.IPipelineSource Output => IOMAcquisitionOutput.Output.As<Rendario.Imaging.gen.Pipeline.IPipelineSource>();

        public CapAcquisitionOutput(IAcquisitionOutput iomAcquisitionOutput) : base(iomAcquisitionOutput)
        {
        }
    }
}
