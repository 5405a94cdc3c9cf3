/*
 * Declares reading and writing of a spectrum file. A file is opened for reading, writing or
 * appending, spectra are fetched by index as long arrays, and new ones are appended. Calibration
 * and instrument metadata are set through properties. The open calls report success as a bool, and
 * IsOpen tells whether a file is open now.
 */
using System;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;

namespace Rendario.Applications.WelterenMineral.BasicTypes.QemScan {
    public interface IXrayIO : IDisposable {
        bool OpenForReading(string filename);
        bool OpenForWriting(string filename);

        /// <summary>
        /// retainExistingData chooses whether the spectra already in the file are kept.
        /// </summary>
        bool OpenAndAppendExistingFile(string filename, bool retainExistingData);
        void Close();

        long[] GetSpectrumAsLong(uint idx);
        /// <summary>
        /// Reads into the given buffer (of NumChannelsForAllSpectra channels) when one is given.
        /// </summary>
        long[] GetSpectrumAsLong(uint idx, long[] buffer);

        /// <summary>
        /// The number of channels every spectrum of the file has.
        /// </summary>
        int NumChannelsForAllSpectra { get; }
        /// <summary>
        /// Reports success as a bool, like the open calls.
        /// </summary>
        bool AppendSpectra(long[] spectrum);

        bool BatchProcessingMode { get; set; }

        uint SpectraCount { get; }
        bool IsOpen { get; }

        double BeamVoltageKeV { get; set; }
        double ChannelEnergyKeV { get; set; }

        float MnFwHmKv { get; set; }

        ushort ZeroPeakChannelOffset { get; set; }
        double CopperCountRate { get; set; }

        string XrayDetectorModelID { get; set; }
        string SemType { get; set; }

        ISemConfiguration SemConfiguration { get; set; }
        IEdsSystemCalibration EdsCalibration{ get; set; }

        double CompressionRatio { get; }

        string FileName { get; }

        double FileVersion { get; }
        double DefaultFileVersion { get; }
    }
}
