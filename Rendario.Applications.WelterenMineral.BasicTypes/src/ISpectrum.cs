/*
 * Describes a measured X-ray spectrum with its counts and calibration, plus a separate array-based
 * form used for classification. The two forms differ in types: the zero peak offset is an int in
 * one and a uint in the other. Counts are a read-only list in one and an array in the other.
 */
using System.Collections.Generic;

namespace Rendario.Applications.WelterenMineral.BasicTypes
{
    public interface ISpectrum
    {
        IReadOnlyList<long> ChannelCounts { get; }

        long TotalCounts { get; }
        int ZeroPeakChannelOffset { get; }
        double? ZeroPeakEnergyOffsetKeV { get; }
        double BeamKeV { get; }
        double EnergyPerChannelKeV { get; }
        double? LiveTime { get; }
        double? RealTime { get; }
        double? MnFWHMKv { get; }
        ISpectrumForClassification<long> SpectrumForClassification { get; }
    }
    
    public interface ISpectrumForClassification<T>
    {
        double EnergyPerChannelKeV { get; }
        double BeamKeV { get; }
        uint ZeroPeakChannelOffset { get; }
        T[] Points { get; }
        double? LiveTime { get; }
        double? RealTime { get; }
        double? MnFWHMKv { get; }
    }
}
