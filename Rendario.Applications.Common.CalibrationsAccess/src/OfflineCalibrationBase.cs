/*
 * Base for the offline calibrations: stores the owning ICalibrationService so that subclasses
 * reach sibling calibrations through Parent.
 */
namespace Rendario.Applications.Common.CalibrationsAccess.Offline
{
    using Rendario.Applications.Common.Omp.Offline;

    internal class OfflineCalibrationBase : OmpBaseOffline
    {
        protected ICalibrationService Parent { get; private set; }

        protected OfflineCalibrationBase(ICalibrationService parent)
        {
            this.Parent = parent;
        }
    }
}
