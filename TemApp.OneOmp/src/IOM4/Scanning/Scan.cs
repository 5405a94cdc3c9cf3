/*
 * Adapts the server's scan object to the OMP scan interface. It covers supported resolutions,
 * dwell time range, the frame time of a raster pattern and the creation of scan tasks. The
 * protected virtual members hold the work. The explicit interface members run the server calls
 * through COMUtils.Try, passing ScanningDetectorException as the exception type. The frame time is
 * plain arithmetic on the pattern and is called directly.
 */
using System.Collections.Generic;
using System.Linq;
using Core.Shared.Utilities.Extensions;
using Core.Shared.Utilities.Interfaces.Dispose;
using Core.Shared.Utilities.Models;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Types;
using Rendario.Imaging.gen.Scanning;
using TemApp.OneOmp.Extensions;
using TemApp.OneOmp.Interfaces;

namespace TemApp.OneOmp.IOM4.Scanning
{
    /// <summary>
    /// The scan generator of the server: its resolutions and dwell times, and the tasks that scan a pattern.
    /// </summary>
    public class Scan : CacheableModel, IScan
    {
        protected IPlatformAccess PlatformAccess { get; }
        protected IInstrument Instrument { get; }
        protected IomAcquisitionScanRCW.IScan IOMScan { get; }

        public Scan(IDisposeStack disposeStack, IPlatformAccess platformAccess, IInstrument instrument, IomAcquisitionScanRCW.IScan iomScan, object iomScanSynchronization)
            : base(disposeStack)
        {
            PlatformAccess = platformAccess.ThrowWhenNull(nameof(platformAccess));
            Instrument = instrument.ThrowWhenNull(nameof(instrument));
            IOMScan = iomScan.ThrowWhenNull(nameof(iomScan));
        }

        /// <summary>
        /// The converted resolution list is built eagerly with ToList inside the factory passed to
        /// CacheProperty.
        /// </summary>
        protected virtual IEnumerable<IResolution> GetSupportedScanningResolutions()
            => CacheProperty(() => IOMScan.SupportedResolutions.Select(x => x.ToResolution(false)).ToList());

        /// <summary>
        /// Read from the server on each call.
        /// </summary>
        protected virtual RangeData<double> GetDwellTimeRange() => IOMScan.DwellTimeRange.ToRangeData(false);

        /// <summary>Time of one frame: points of the pattern times the dwell time.</summary>
        protected virtual double GetFrameTime(IRasterScan rasterScan) => rasterScan.Size.width * (double)rasterScan.Size.height * rasterScan.DwellTime;

        /// <summary>
        /// The task is created on the COM dispatcher.
        /// </summary>
        protected virtual IScanTask CreateTask() => PlatformAccess.COMDispatcher.Invoke(() => IOMScan.CreateTask());

        IEnumerable<IResolution> IScan.GetSupportedScanningResolutions() => COMUtils.Try(GetSupportedScanningResolutions, typeof(ScanningDetectorException));
        RangeData<double> IScan.GetDwellTimeRange() => COMUtils.Try(GetDwellTimeRange, typeof(ScanningDetectorException));
        /// <summary>
        /// Example: a 512 by 512 pattern with a dwell time of 0.000001 gives 262144 points times
        /// 0.000001, which is 0.262144 in the unit of DwellTime. Height is cast to double, so the
        /// product is computed in floating point.
        /// </summary>
        double IScan.GetFrameTime(IRasterScan rasterScan) => GetFrameTime(rasterScan);
        IScanTask IScan.CreateTask() => COMUtils.Try(CreateTask, typeof(ScanningDetectorException));
    }
}
