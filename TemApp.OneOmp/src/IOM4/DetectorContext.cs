/*
 * Adapts an acquisition-layer detector context to DetectorContextBase: both the base's Source
 * object and its pipeline Output come from the same IOMDetectorContext instance.
 */
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Imaging.gen.Pipeline;
using Rendario.Types;
using IomAcquisitionCoreRCW;
using Core.Shared.Utilities.Interfaces;
using Core.Shared.Utilities.Interfaces.Dispose;
using Core.Shared.Utilities.Interfaces.Dispatcher;
using TemApp.OneOmp.Base;

namespace TemApp.OneOmp.IOM4
{
    public class DetectorContext : DetectorContextBase<IDetectorContext>
    {
        protected override object Source => IOMDetectorContext;
        protected override IPipelineSource Output => IOMDetectorContext.Output;
    }
}
