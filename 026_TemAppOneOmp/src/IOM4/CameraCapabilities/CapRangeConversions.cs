// Written for this build: the range conversion the camera capability adapters call.
using Core.Shared.Utilities.Extensions;
using Rendario.Applications.Common.Types;
using Rendario.Common.gen;

namespace TemApp.OneOmp.IOM4.CameraCapabilities
{
    internal static class CapRangeConversions
    {
        public static RangeData<double> ToRangeData(this RangeFloat range, bool releaseCOMInstance = true)
            => range.ReleaseCOMInstance(comInstance => new RangeData<double>(comInstance.begin, comInstance.end), releaseCOMInstance);
    }
}
