/*
 * Declares a disposable reader of a measurement's X-ray data: detector and calibration values as
 * properties, spectra and element records looked up by IXRayId, and one sample spectrum.
 */
using System;
using System.Collections.Generic;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;

namespace Rendario.Applications.WelterenMineral.ProcessingTypes
{
    /// <summary>
    /// Reads the spectra and element records of the X-ray points of a measurement.
    /// </summary>
    public interface IXRayReader : IDisposable
    {
        ushort ZeroPeakChannelOffset { get; }
        uint XrayCount { get; }
        string SemType { get; }
        string XrayDetectorModelID { get; }
        double BeamVoltageKeV { get; }
        double ChannelEnergyKeV { get; }
        double MnFwHmKv { get; }
        double ZeroPeakEnergyOffsetKv { get; }

        /// <summary>
        /// The returned enumerable is the same type that
        /// IElementalImageGenerationPass.ClassifyPixel takes.
        /// </summary>
        IEnumerable<QuantifiedElement> GetElementalClassificationRecords(IXRayId xrayId);

        ISpectrum GetSpectrum(IXRayId spectrumId);

        IEmsSpectrum GetSampleSpectrum();

        int NumChannelsForAllSpectra { get; }

        ISemConfiguration SemConfiguration { get; }
    }
}
