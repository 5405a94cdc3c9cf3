// Stand-in for QemScan.SampleMeasurement.XrayIO, the .isdx X-ray spectra file of another product.
// Only the members the migrations call. The file written here is this stand-in's own plain format:
// the metadata, then the spectra, each as a count of channels followed by the channel counts.
using System;
using System.Collections.Generic;
using System.IO;

namespace QemScan.SampleMeasurement
{
    public class XrayIO : IDisposable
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
            }
            _fileName = filename;
            _writable = true;
            return true;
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
            }
        }
    }
}
