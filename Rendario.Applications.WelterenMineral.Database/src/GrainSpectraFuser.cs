/*
 * Sums the long-acquisition X-ray spectra measured inside a grain into one EmsSpectrum. The
 * constructor opens the xray file named by the context manager for reading and records that file's
 * last-modified date as the measurement date. FuseGrainSpectra asks the context manager for the
 * stored xray positions inside the grain's bounding rectangle and keeps those that pass the
 * grain's own point test. It then adds their spectra channel by channel and their live and real
 * times, and labels the result with detector and SEM details read from the open file. Dispose
 * releases the xray reader.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Hardware;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.QemScan;
using Rendario.Applications.WelterenMineral.Utils;
using Welteren.Database;

namespace Rendario.Applications.WelterenMineral.Database
{
    public sealed class GrainSpectraFuser : IGrainSpectraFuser
    {
        private readonly IReadWriteContextManager _contextManager;     
        private readonly IXrayIO _xrayIO;
        private readonly IFileSystem _filesystem;
        private readonly DateTime _measurementDateTime;

        public GrainSpectraFuser(IReadWriteContextManager readWriteContextManager,
            Func<IXrayIO> xrayIOFactory, IFileSystem filesystem)
        {
            _contextManager = readWriteContextManager;
            _filesystem = filesystem;
            // Runs last because the initialiser reads _contextManager and _filesystem, which must
            // already be set.
            _xrayIO = InitialiseXrayIoFromContextFactory(xrayIOFactory, out _measurementDateTime);
        }

        private IXrayIO InitialiseXrayIoFromContextFactory(Func<IXrayIO> xrayIOFactory, out DateTime measurementDateTime)
        {
            var xrayFilenameForDbConnection = _contextManager.GetXrayFilenameForDbConnection();
            var xrayIo = xrayIOFactory.Invoke();
            if (!xrayIo.OpenForReading(xrayFilenameForDbConnection))
            {
                // A file that cannot be opened makes construction fail, so an instance always
                // holds an open reader.
                throw new NotSupportedException(string.Format("Unable to open xray filename {0}", xrayFilenameForDbConnection));
            }
            // The file's last-modified time stands as the measurement date on every spectrum this
            // instance builds.
            measurementDateTime = _filesystem.GetLastModifiedDate(xrayFilenameForDbConnection);
            return xrayIo;
        }

        /// <summary>
        /// Seems like the collection of xrays which exist in a high definition grain, are actually stored in 
        /// the measurement plus 10%. Thus, to know which ones are inside the grain, we need to recalculate via
        /// the polygon
        /// </summary>
        public IEnumerable<ReadWriteContextManager.GlobalXrayPosition> FindXraysInsideGrain(Grain grain)
        {
            // Width and height are max minus min, so MinX 10 and MaxX 50 give a width of 40.
            var bounds = new Rectangle(grain.RegionBounds_MinX, grain.RegionBounds_MinY, grain.RegionBounds_MaxX - grain.RegionBounds_MinX, grain.RegionBounds_MaxY - grain.RegionBounds_MinY);
            var measuredXrayLocations = _contextManager.FindXraysInsideBounds(bounds);
            // The method is an iterator, so this query and the point tests only run when
            // SumSpectraFromGrains enumerates the result.
            foreach (var xrayPosition in measuredXrayLocations)
            {
                if (grain.IsPointInGrain(xrayPosition.GlobalPositionX, xrayPosition.GlobalPositionY))
                {
                    yield return xrayPosition;
                }
            }
        }

        public EmsSpectrum SumSpectraFromGrains(Guid grainId, Guid particleId, IEnumerable<ReadWriteContextManager.GlobalXrayPosition> measuredXrayLocations)
        {
            long[] arraySum = null;
            double totalLiveTime = 0.0;
            double totalRealTime = 0.0;

            foreach (var measurement in measuredXrayLocations)
            {
                // Short acquisitions add neither counts nor live or real time.
                if (!measurement.WasLongAcquistion)
                {
                    continue;
                }
                var longSpectrum = _xrayIO.GetSpectrumAsLong((uint)measurement.RawSpectrumId);
                totalLiveTime += measurement.LiveTime;
                totalRealTime += measurement.RealTime;
                if (arraySum == null)
                {
                    // The first spectrum array becomes the running sum, and later spectra are
                    // added to it by ElementWiseAdd.
                    arraySum = longSpectrum;
                }
                else
                {
                    arraySum.ElementWiseAdd(longSpectrum);
                }
            }
            if (arraySum == null)
            {
                // No long-acquisition spectrum inside the grain gives null rather than an empty
                // spectrum.
                return null;
            }
            
            double? edsTemperature = null;
            // For example, a grain id of 1b4e…-guid gives the name "Grain:1b4e…-guid".
            var sName = string.Format("Grain:{0}", grainId);
            // The detector angle comes from EdsGeometry's backup lookup by SEM type, and RtDet and
            // EdsDetectorValue both take the detector model id.
            return new EmsSpectrum(arraySum, (int)_xrayIO.ZeroPeakChannelOffset, _xrayIO.ChannelEnergyKeV, _xrayIO.BeamVoltageKeV, totalLiveTime, totalRealTime, edsTemperature, sName, _xrayIO.MnFwHmKv,  _xrayIO.ZeroPeakEnergyOffsetKv()) {RtDet = _xrayIO.XrayDetectorModelID, EdsDetectorValue = _xrayIO.XrayDetectorModelID, DetectorAngle = EdsGeometry.GetXrayDetectorAngleBackup(_xrayIO.SemType),
                Date = _measurementDateTime, AcquisitionSystem = _xrayIO.SemType, GrainGuid = grainId, ParticleGuid = particleId};
        }

        public EmsSpectrum FuseGrainSpectra(Grain grain)
        {
            if (grain.Id == Grain.BackgroundGrainId)
            {
                // The background grain is skipped without querying positions or reading spectra.
                return null;
            }
            var masurementLocations = FindXraysInsideGrain(grain);
            var spectrum = SumSpectraFromGrains(grain.Id, grain.ParticleId, masurementLocations);
            return spectrum;
        }

        public void Dispose()
        {
            _xrayIO?.Dispose();
        }
    }
}
