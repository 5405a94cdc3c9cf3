/*
 * Reads spectra from a Maps X-ray file: the constructor opens the file through the supplied
 * factory, throws if it is not open, and copies header values such as channel energy, zero peak
 * offset and Mn FWHM into read-only properties. Spectrum requests take an XRayPositionAndSpectrum
 * id, read counts by the measured point's raw spectrum index into a per-thread buffer, and wrap
 * them with the cached configuration and the point's live and real times. The first spectrum in
 * the file is used, lazily, as a sample spectrum. Dispose releases the file handle and the
 * per-thread buffers.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Hardware;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.QemScan;
using Rendario.Applications.WelterenMineral.ProcessingTypes;

namespace WelterenMineralModel.Measurements.Maps
{
    public sealed class MapsXRayReader : IXRayReader, IDisposable
    {
        private readonly Lazy<IEmsSpectrum> _sampleSpectrum;
        private readonly Func<IXrayIO> _xrayIoFactory;
        private readonly IXrayIO _xrayIO;
        private readonly string _xrayFilename;
        private readonly SystemConfiguration _systemConfiguration;
        /// <summary>
        /// Each thread gets its own long array sized to NumChannelsForAllSpectra, allocated on
        /// first use and reused for that thread's later reads.
        /// </summary>
        private ThreadLocal<long[]> _spectrumBufferFactory;

        public MapsXRayReader(string xrayFilename, Func<IXrayIO> xrayIoFactory)
        {
            _xrayIoFactory = xrayIoFactory;
            _xrayFilename = xrayFilename;
            _xrayIO = _xrayIoFactory();
            _xrayIO.OpenForReading(_xrayFilename);
            // Tests IsOpen rather than the return value of OpenForReading; throwing here means no
            // reader exists without an open file.
            if (!_xrayIO.IsOpen)
            {
                throw new InvalidOperationException("The xray file is not open");
            }
            // Deferred so the sample spectrum is read only when GetSampleSpectrum is first called.
            _sampleSpectrum = new Lazy<IEmsSpectrum>(InitialiseSampleSpectrum);

            _systemConfiguration = new SystemConfiguration(_xrayIO.SemConfiguration.SemType,
                _xrayIO.SemConfiguration.XrayDetector, _xrayIO.SemConfiguration.BeamVoltageKV);

            XrayCount = _xrayIO.SpectraCount;
            SemType = _xrayIO.SemType;
            ZeroPeakChannelOffset = _xrayIO.ZeroPeakChannelOffset;
            BeamVoltageKeV = _xrayIO.BeamVoltageKeV;
            ChannelEnergyKeV = _xrayIO.ChannelEnergyKeV;
            MnFwHmKv = _xrayIO.MnFwHmKv;
            ZeroPeakEnergyOffsetKv = _xrayIO.ZeroPeakEnergyOffsetKv();
            XrayDetectorModelID = _xrayIO.XrayDetectorModelID;
            NumChannelsForAllSpectra = _xrayIO.NumChannelsForAllSpectra;
            _spectrumBufferFactory = new ThreadLocal<long[]>(() => new long[this.NumChannelsForAllSpectra]);
        }

        public ushort ZeroPeakChannelOffset { get; }
        public uint XrayCount { get; }
        public string SemType { get; }
        public string XrayDetectorModelID { get; }
        public double BeamVoltageKeV { get; }
        public double ChannelEnergyKeV { get; }
        public double MnFwHmKv { get; }
        public double ZeroPeakEnergyOffsetKv { get; }

        private IEmsSpectrum InitialiseSampleSpectrum()
        {
            // Returns null when the file holds no spectra, so GetSampleSpectrum can return null.
            if (this._xrayIO == null || this.XrayCount == 0)
            {
                return null;
            }

            var spectrum = _xrayIO.GetSpectrumAsLong(0);
            var name = "Sample Spectrum";
            // The detector angle comes from a lookup keyed by SEM type, not from the file.
            var toaDegrees = EdsGeometry.GetXrayDetectorAngleBackup(SemType);

            return new EmsSpectrum(spectrum, ZeroPeakChannelOffset, ChannelEnergyKeV,
                BeamVoltageKeV * 1, 1.0, 1, null,
                name, MnFwHmKv,  ZeroPeakEnergyOffsetKv)
            {
                RtDet = XrayDetectorModelID, AcquisitionSystem = SemType, DetectorAngle = toaDegrees
            };
        }

        public IEnumerable<QuantifiedElement> GetElementalClassificationRecords(IXRayId xrayId)
        {
            // The id must be an XRayPositionAndSpectrum; any other IXRayId throws
            // InvalidCastException, and the getter asserts if its quantified elements were not
            // supplied.
            return ((XRayPositionAndSpectrum)xrayId).QuantifiedElements;
        }

        ISpectrum IXRayReader.GetSpectrum(IXRayId spectrumId)
        {
            var positionAndSpectrum = (XRayPositionAndSpectrum)spectrumId;
            var buffer = _spectrumBufferFactory.Value;
            // The measured point's raw spectrum id, cast to uint, selects the spectrum in the
            // file.
            var counts = _xrayIO.GetSpectrumAsLong((uint)positionAndSpectrum.MeasuredPoint.RawSpectrumId, buffer);
            return new MeasuredSpectrum(_systemConfiguration, ChannelEnergyKeV, ZeroPeakChannelOffset,
                positionAndSpectrum.MeasuredPoint.LiveTime, positionAndSpectrum.MeasuredPoint.RealTime,
                ZeroPeakEnergyOffsetKv, counts, MnFwHmKv);
        }

        public IEmsSpectrum GetSampleSpectrum()
        {
            return _sampleSpectrum.Value;
        }

        public int NumChannelsForAllSpectra { get; }

        public ISemConfiguration SemConfiguration => _systemConfiguration;

        public void Dispose()
        {
            // The thread-local field is nulled after disposal, so a second Dispose skips it.
            _xrayIO?.Dispose();
            _spectrumBufferFactory?.Dispose();
            _spectrumBufferFactory = null;
        }
    }
}
