// Stand-in for QemScan.SampleMeasurement.XrayIO, the .isdx X-ray spectra file of another product.
// The members the migrations and the classification engine (through IXrayIO) call. The file written
// here is this stand-in's own plain format: the metadata, then the spectra, each as a count of
// channels followed by the channel counts, then (when one is set) the system calibration.
// Compiled into the Welteren assembly, as it implements the BasicTypes' IXrayIO.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.QemScan;

namespace QemScan.SampleMeasurement
{
    public class XrayIO : IXrayIO
    {
        private readonly List<long[]> _spectra = new List<long[]>();
        private string _fileName;
        private bool _writable;

        public bool BatchProcessingMode { get; set; }
        public string SemType { get; set; }
        public string XrayDetectorModelID { get; set; }
        public double BeamVoltageKeV { get; set; }
        public double ChannelEnergyKeV { get; set; }
        public ushort ZeroPeakChannelOffset { get; set; }
        public double CopperCountRate { get; set; }
        public float MnFwHmKv { get; set; }

        public bool IsOpen => _fileName != null;
        public uint SpectraCount => (uint)_spectra.Count;
        public IEdsSystemCalibration EdsCalibration { get; set; }
        public string FileName => _fileName;
        public double FileVersion => DefaultFileVersion;
        public double DefaultFileVersion => 1.0;

        /// <summary>
        /// The file as stored against the spectra's plain size (8 bytes a channel).
        /// </summary>
        public double CompressionRatio => _fileName == null || !File.Exists(_fileName) ? 1.0
            : _spectra.Sum(s => (double)s.Length * sizeof(long)) / Math.Max(1, new FileInfo(_fileName).Length);

        public int NumChannelsForAllSpectra => _spectra.Count == 0 ? 0 : _spectra[0].Length;

        public ISemConfiguration SemConfiguration
        {
            get => new SystemConfiguration(SemType, XrayDetectorModelID, BeamVoltageKeV);
            set
            {
                SemType = value?.SemType;
                XrayDetectorModelID = value?.XrayDetector;
                BeamVoltageKeV = value?.BeamVoltageKV ?? 0;
            }
        }

        public bool OpenForWriting(string filename)
        {
            _spectra.Clear();
            _fileName = filename;
            _writable = true;
            Save();
            return true;
        }

        /// <summary>
        /// Opens an existing file; a change of its metadata is written back when it is closed.
        /// </summary>
        public bool OpenForReading(string filename)
        {
            if (!File.Exists(filename))
            {
                return false;
            }
            using (var reader = new BinaryReader(File.OpenRead(filename)))
            {
                SemType = reader.ReadString();
                XrayDetectorModelID = reader.ReadString();
                BeamVoltageKeV = reader.ReadDouble();
                ChannelEnergyKeV = reader.ReadDouble();
                ZeroPeakChannelOffset = reader.ReadUInt16();
                CopperCountRate = reader.ReadDouble();
                MnFwHmKv = reader.ReadSingle();
                _spectra.Clear();
                for (var n = reader.ReadInt32(); n > 0; n--)
                {
                    var spectrum = new long[reader.ReadInt32()];
                    for (var i = 0; i < spectrum.Length; i++)
                    {
                        spectrum[i] = reader.ReadInt64();
                    }
                    _spectra.Add(spectrum);
                }
                EdsCalibration = null;
                if (reader.BaseStream.Position < reader.BaseStream.Length)
                {
                    EdsCalibration = new SystemCalibration(reader.ReadDouble(), reader.ReadDouble());
                }
            }
            _fileName = filename;
            _writable = true;
            return true;
        }

        /// <summary>
        /// Opens a file to add spectra to; without retainExistingData it starts empty.
        /// </summary>
        public bool OpenAndAppendExistingFile(string filename, bool retainExistingData)
        {
            if (retainExistingData && File.Exists(filename))
            {
                return OpenForReading(filename);
            }
            return OpenForWriting(filename);
        }

        public long[] GetSpectrumAsLong(uint idx)
        {
            return (long[])_spectra[(int)idx].Clone();
        }

        public long[] GetSpectrumAsLong(uint idx, long[] buffer)
        {
            if (buffer == null)
            {
                return GetSpectrumAsLong(idx);
            }
            Array.Copy(_spectra[(int)idx], buffer, Math.Min(buffer.Length, _spectra[(int)idx].Length));
            return buffer;
        }

        public bool AppendSpectra(long[] spectrum)
        {
            _spectra.Add(spectrum);
            return true;
        }

        public void Close()
        {
            if (IsOpen && _writable)
            {
                Save();
            }
            _fileName = null;
        }

        public void Dispose()
        {
            Close();
        }

        private void Save()
        {
            using (var writer = new BinaryWriter(File.Create(_fileName)))
            {
                writer.Write(SemType ?? "");
                writer.Write(XrayDetectorModelID ?? "");
                writer.Write(BeamVoltageKeV);
                writer.Write(ChannelEnergyKeV);
                writer.Write(ZeroPeakChannelOffset);
                writer.Write(CopperCountRate);
                writer.Write(MnFwHmKv);
                writer.Write(_spectra.Count);
                foreach (var spectrum in _spectra)
                {
                    writer.Write(spectrum.Length);
                    foreach (var count in spectrum)
                    {
                        writer.Write(count);
                    }
                }
                if (EdsCalibration?.CurrentMnFwhmKv != null)
                {
                    writer.Write(EdsCalibration.CurrentMnFwhmKv.Value);
                    writer.Write(EdsCalibration.CountRateCalibration);
                }
            }
        }
    }
}
