/*
 * Reads and writes energy-dispersive X-ray spectra in the EMSA/MAS text format. It also carries
 * acquisition metadata on top of the base Spectrum: BSE, detector names, angle, beam current,
 * date, and grain and particle ids. LoadFromFile opens a file and hands the reader to
 * LoadFromEMSStream, which walks the lines once. In that pass, "tag : value" header lines fill
 * local variables, and lines after a SPECTRUM tag are split into channel counts until ENDOFDATA.
 * After the loop the loader converts eV units to keV, optionally shifts out the zero-peak channels
 * with Offset and RemoveZeroPoint, parses the date and builds the instance. SaveAs and
 * GetSpectrumAsEmsFormat go the other way, emitting a keV header with invariant formatting
 * followed by counts eight per row, a layout the loader can read back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

using Rendario.Applications.WelterenMineral.BasicTypes.Hardware;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Utils.Databases;

namespace Rendario.Applications.WelterenMineral.BasicTypes
{
    /// <summary>
    ///     Represents an Energy Dispersive Spectrum.
    /// </summary>
    public class EmsSpectrum : Spectrum, IEmsSpectrum
    {
        /// <summary>
        /// Copies the channel data, calibration, times and Mn resolution from another spectrum; a
        /// null ZeroPeakEnergyOffsetKeV becomes 0 through GetValueOrDefault.
        /// </summary>
        public EmsSpectrum(ISpectrum spectrum, double? bse, string description)
            : this(spectrum.ChannelCounts,
                   spectrum.ZeroPeakChannelOffset,
                   spectrum.EnergyPerChannelKeV,
                   spectrum.BeamKeV,
                   spectrum.LiveTime,
                   spectrum.RealTime,
                   bse,
                   description,
                   spectrum.MnFWHMKv,
                   spectrum.ZeroPeakEnergyOffsetKeV.GetValueOrDefault())
        {
        }

        /// <summary>
        /// Guid.Empty marks the grain id as unset; GetSpectrumAsEmsFormat writes a GRAINID line
        /// only when it differs, and LoadFromEMSStream has no branch for that tag, so a loaded
        /// spectrum keeps Guid.Empty.
        /// </summary>
        public Guid GrainGuid { get; set; } = Guid.Empty;
        /// <summary>
        /// Same convention as GrainGuid, written out as PARTICLEID.
        /// </summary>
        public Guid ParticleGuid { get; set; } = Guid.Empty;

        /// <summary>
        ///     Creates a new instance of the <see cref="EmsSpectrum" /> class.
        /// </summary>
        /// <param name="rawSpectrum">A <see cref="IEnumerable{T}" />  of <see cref="Int64" /> representing the raw spectrum.</param>
        /// <param name="zeroPeakChannelOffset">An <see cref="Int32" /> representing the number of channel the zero peak has moved by..</param>
        public EmsSpectrum(IEnumerable<Int64> rawSpectrum,
                           int zeroPeakChannelOffset,
                           double energyPerChannelKeV,
                           double beamVoltageKeV,
                           double? liveTime,
                           double? realTime,
                           double? bse,
                           string description,
                           double? mnfwhm,
                           double zeroPeakEnergyOffsetKv)
            : base(rawSpectrum, beamVoltageKeV, energyPerChannelKeV, mnfwhm, zeroPeakChannelOffset, liveTime, realTime, zeroPeakEnergyOffsetKv)
        {
            Bse = bse;
            Description = description;
        }

        /// <summary>
        ///     Gets the <see cref="Double" /> associated with the BSE.
        /// </summary>
        public double? Bse { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// RtDet and EdsDetectorValue hold the RTDET and EDSDET values after LoadFromEMSStream
        /// passes them through DeviceNameMangler.GetXrayDetectorName; the writer emits them as
        /// stored.
        /// </summary>
        public string RtDet { get; set; }

        public string EdsDetectorValue { get; set; }
        public string AcquisitionSystem { get; set; }

        public DateTime? Date { get; set; }
        public double DetectorAngle { get; set; }
        public double BeamCurrent { get; set; }
        /// <summary>
        /// Selects the PROBECUR tag spelling on output: NA writes plain PROBECUR, and any other
        /// unit writes "PROBECUR -NA".
        /// </summary>
        public CurrentUnit BeamCurrentUnit { get; set; }

        /// <summary>
        ///     Loads the spectrum defined by <paramref name="filename" /> into a <see cref="EmsSpectrum" />.
        /// </summary>
        /// <param name="filename">A <see cref="String" /> containing the full path of the spectrum to load from.</param>
        /// <returns>A <see cref="EmsSpectrum" /> containing the fully represented spectrum.</returns>
        /// <summary>
        /// Replaces the spectrum's Mn resolution (FWHM in kV) with the given one.
        /// </summary>
        public void OverwriteMnResolution(double mnFwhmKv)
        {
            // Values of zero or below are stored, but GetSpectrumAsEmsFormat leaves the MNFWHM
            // line out for them, as it does for NaN.
            MnFWHMKv = mnFwhmKv;
        }

        public static EmsSpectrum LoadFromFile(String filename, bool removeZeroPeakOffset)
        {
            // The reader is disposed whether loading finishes or throws; the TITLE read from the
            // file is then replaced by the file name without extension, e.g. "grain7.msa" gives
            // "grain7".
            using (var sr = new StreamReader(filename))
            {
                var spectrum = LoadFromEMSStream(sr, removeZeroPeakOffset);
                spectrum.Description = Path.GetFileNameWithoutExtension(filename);
                return spectrum;
            }
        }

        /// <summary>
        ///     Loads the spectrum defined by <paramref name="reader" /> into a <see cref="EmsSpectrum" />.
        /// </summary>
        /// <param name="reader">The <see cref="TextReader" /> containing the spectral data to load.</param>
        /// <returns>A <see cref="EmsSpectrum" /> containing the fully represented spectrum.</returns>
        public static EmsSpectrum LoadFromEMSStream(TextReader reader, bool removeZeroPeakOffset)
        {
            // The object returned for en-AU is held across the whole parse and disposed at its
            // end, so every numeric and date parse below runs inside that scope.
            using (CultureOverrideFactory.GetRequestedCulture(CultureInfo.CreateSpecificCulture("en-AU")))
            {
                // Any line with a colon matches: leading # characters are skipped, the tag runs up
                // to the first colon and the value is the rest, so "#TIME : 10:15:00" yields tag
                // "TIME " (trimmed later) and value " 10:15:00". Count lines carry no colon and
                // fall through to the spectrum branch.
                var propertyRegex = new Regex(@"\#*(?<tag>.[^:]*):(?<value>.*)", RegexOptions.None);
                string currentLine;

                // Channel count declared by NPOINTS; it stays 0 until that tag arrives, and
                // SPECTRUM and ENDOFDATA are ignored while it is 0.
                var totalPoints = 0;
                // Index of the next channel to fill; once it is non-zero it also stops NPOINTS
                // from being changed.
                var totalPointsRead = 0;
                var zeroChannelOffset = 0;
                var zeroEnergyOffset = 0.0;

                var isReadingSpectrum = false;
                string title = null;
                double? liveTime = null, realTime = null;
                var beamKeV = 0.0;

                var beamCurrent = 0.0;
                var beamCurrentUnit = CurrentUnit.NA;

                var detectorAngle = 0.0;
                var energyPerChannelKeV = 0.0;
                double? mnfwhm = null;
                // Starts at 0 rather than null, so a file without a BSE tag produces a spectrum
                // whose BSE is 0, and that value is written back out.
                double? bse = 0.0;
                // Divisor that turns per-channel, offset and FWHM values into keV; it stays 1 when XUNITS
                // is missing or not recognised.
                var xUnitScale = 1.0;

                string rtDet = null;
                string edsDet = null;
                string acquisitionSystem = null;
                var channelCounts = new long[0];
                DateTime? date = null;
                string fileDate = null;
                string fileTime = null;

                while ((currentLine = reader.ReadLine()) != null)
                {
                    if (currentLine.Length <= 0) continue;

                    var m = propertyRegex.Match(currentLine);
                    if (m.Success)
                    {
                        var tag = m.Groups["tag"].Value.Trim();
                        // ENDOFDATA only ends count reading when NPOINTS was seen; otherwise the
                        // line matches no branch and is dropped.
                        if (String.Compare(tag, "ENDOFDATA", StringComparison.OrdinalIgnoreCase) == 0 && totalPoints > 0)
                        {
                            isReadingSpectrum = false;
                        }
                        else if (String.Compare(tag, "TITLE", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            title = m.Groups["value"].Value.Trim();
                        }
                        else if (String.Compare(tag, "DATE", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            fileDate = m.Groups["value"].Value.Trim();
                        }
                        else if (String.Compare(tag, "TIME", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            fileTime = m.Groups["value"].Value.Trim();
                        }
                        else if (tag.ToUpper().StartsWith("LIVETIME"))
                        {
                            liveTime = ParseDouble(m.Groups["value"].Value.Trim());
                        }
                        else if (tag.ToUpper().StartsWith("REALTIME"))
                        {
                            realTime = ParseDouble(m.Groups["value"].Value.Trim());
                        }
                        else if (tag.ToUpper().StartsWith("ELEVANGLE"))
                        {
                            detectorAngle = ParseDouble(m.Groups["value"].Value.Trim());
                        }
                        else if (tag.ToUpper().StartsWith(@"PROBECUR -NA"))
                        {
                            beamCurrent = ParseDouble(m.Groups["value"].Value.Trim());
                            beamCurrentUnit = CurrentUnit.MinusNA;
                        }
                        else if (tag.ToUpper().StartsWith("PROBECUR"))
                        {
                            beamCurrent = ParseDouble(m.Groups["value"].Value.Trim());
                            beamCurrentUnit = CurrentUnit.NA;
                        }
                        else if (tag.ToUpper().StartsWith("BEAMKV"))
                        {
                            beamKeV = ParseDouble(m.Groups["value"].Value.Trim());
                        }
                        else if (
                            tag.ToUpper()
                               .StartsWith("XUNITS"))
                        {
                            // Only eV and keV change the scale; any other unit text leaves the
                            // previous scale in place.
                            var xUnits = m.Groups["value"].Value.Trim();
                            if (String.Compare(xUnits, "eV", StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                xUnitScale = 1e3;
                            }
                            else if (String.Compare(xUnits, "keV", StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                xUnitScale = 1;
                            }
                        }
                        else if (String.Compare(tag, "XPERCHAN", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            energyPerChannelKeV = ParseDouble(m.Groups["value"].Value.Trim());
                        }
                        else if (tag.ToUpper().StartsWith("MNFWHM"))
                        {
                            mnfwhm = ParseDouble(m.Groups["value"].Value.Trim());
                        }
                        else if (String.Compare(tag, "BSE", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            bse = ParseDouble(m.Groups["value"].Value.Trim());
                        }
                        else if (String.Compare(tag, "NPOINTS", StringComparison.OrdinalIgnoreCase) == 0 && totalPointsRead == 0)
                        {
                            totalPoints = Int32.Parse(m.Groups["value"].Value.Trim(), NumberStyles.Any);
                        }
                        else if (String.Compare(tag, "CHOFFSET", StringComparison.OrdinalIgnoreCase) == 0 && zeroChannelOffset == 0)
                        {
                            zeroChannelOffset = Int32.Parse(m.Groups["value"].Value.Trim(), NumberStyles.Any);
                        }
                        else if (String.Compare(tag, "OFFSET", StringComparison.OrdinalIgnoreCase) == 0 && zeroChannelOffset == 0)
                        {
                            zeroEnergyOffset = ParseDouble(m.Groups["value"].Value.Trim());
                        }
                        else if (String.Compare(tag, "RTDET", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            rtDet = m.Groups["value"].Value.Trim();
                        }
                        else if (String.Compare(tag, "EDSDET", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            edsDet = m.Groups["value"].Value.Trim();
                        }
                        else if (
                            tag.ToUpper()
                               .StartsWith("SYSTEM"))
                        {
                            acquisitionSystem = m.Groups["value"].Value.Trim();
                        }
                        else if (String.Compare(tag, "SPECTRUM", StringComparison.OrdinalIgnoreCase) == 0 && totalPoints > 0)
                        {
                            isReadingSpectrum = true;
                            channelCounts = new long[totalPoints];
                        }
                    }
                    else if (isReadingSpectrum)
                    {
                        // Rows containing a semicolon are split on semicolons, all others on
                        // commas.
                        var scanChar = '\0';

                        if (currentLine.Contains(";")) scanChar = ';';
                        if (scanChar == '\0') scanChar = ',';

                        foreach (var s in currentLine.Split(scanChar))
                        {
                            var trimmed = s.Trim();
                            // Empty pieces, such as the one after a trailing comma, are skipped,
                            // and values beyond NPOINTS are dropped. Each value is rounded with
                            // Math.Round's default to-even rule, so "12.6" is stored as 13 and
                            // "12.5" as 12.
                            if (trimmed.Length > 0 && totalPointsRead < channelCounts.Length) channelCounts[totalPointsRead++] = (Int32) Math.Round(ParseDouble(trimmed), 0);
                        }
                    }
                }

                // Converts eV calibrations to keV, e.g. XPERCHAN 10 with XUNITS eV gives 0.01 keV
                // per channel; the channel offset is a count and is not scaled.
                if (xUnitScale != 1)
                {
                    energyPerChannelKeV /= xUnitScale;
                    zeroEnergyOffset /= xUnitScale;
                    
                    if (mnfwhm.HasValue)
                    {
                        mnfwhm = mnfwhm / xUnitScale;
                    }
                }
                // The shift runs only when requested and when the offset lies strictly inside the
                // array; both offsets are then reset to 0 so the returned spectrum reports no
                // offset.
                if (removeZeroPeakOffset && zeroChannelOffset > 0 && zeroChannelOffset < channelCounts.Length)
                {
                    Offset(channelCounts, zeroChannelOffset);
                    RemoveZeroPoint(channelCounts, zeroChannelOffset);
                    zeroChannelOffset = 0;
                    zeroEnergyOffset = 0;
                }

                if (!String.IsNullOrEmpty(fileDate))
                {
                    // Without a TIME tag only the date text is parsed, and only the first, general
                    // attempt in ParseDateTime can accept it, since both exact formats need a
                    // time.
                    var datetime = String.IsNullOrEmpty(fileTime) ? $"{fileDate}" : $"{fileDate} {fileTime}";

                    date = ParseDateTime(datetime);
                }
                // The object initializer sets the metadata that the constructor does not take.
                return new EmsSpectrum(channelCounts,
                                       zeroChannelOffset,
                                       energyPerChannelKeV,
                                       beamKeV,
                                       liveTime,
                                       realTime,
                                       bse,
                                       title,
                                       mnfwhm,
                                       zeroEnergyOffset)
                {
                    RtDet = DeviceNameMangler.GetXrayDetectorName(rtDet),
                    EdsDetectorValue = DeviceNameMangler.GetXrayDetectorName(edsDet),
                    AcquisitionSystem = acquisitionSystem,
                    DetectorAngle = detectorAngle,
                    BeamCurrent = beamCurrent,
                    BeamCurrentUnit = beamCurrentUnit,
                    Date = date
                };
            }
        }

        /// <summary>
        /// Shifts every value left by channelOffset and zero-fills the vacated tail; for [a, b, c,
        /// d, e] and offset 2 the list becomes [c, d, e, 0, 0]. Expects 0 &lt;= channelOffset &lt;=
        /// Count, which the loader's check ensures.
        /// </summary>
        protected static void Offset(IList<long> points, int channelOffset)
        {
            for (var i = channelOffset; i < points.Count; i++)
            {
                points[i - channelOffset] = points[i];
            }

            for (var i = points.Count - channelOffset; i < points.Count; i++)
            {
                points[i] = 0;
            }
        }

        /// <summary>
        /// Zeroes channels from index 0 upward. It stops after the first channel that was already 0
        /// or, past index channelOffset/5, is lower than its successor; that channel is still
        /// zeroed. With channelOffset 10 the integer threshold is 2, so a rise from index 3 onward
        /// ends the loop. Reads points[i + 1], which stays in range while channelOffset &lt; Count.
        /// </summary>
        protected static void RemoveZeroPoint(IList<long> points, int channelOffset)
        {
            var isShownSuspect = false;
            for (var i = 0; i < channelOffset && !isShownSuspect; i++)
            {
                if (points[i] == 0)
                {
                    isShownSuspect = true;
                }
                if (points[i + 1] > points[i] && i > channelOffset/5)
                {
                    isShownSuspect = true;
                }
                points[i] = 0;
            }
        }

        /// <summary>
        /// Tries the current culture, then invariant, then French, so a comma-decimal value such as
        /// "1,5" that fails under a point-decimal culture still parses as 1.5. NumberStyles.Float
        /// allows sign, decimal point and exponent but no group separators.
        /// </summary>
        private static double ParseDouble(string str)
        {
            if (Double.TryParse(str, NumberStyles.Float, CultureInfo.CurrentCulture, out var val)) return val;
            if (Double.TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out val)) return val;
            if (Double.TryParse(str, NumberStyles.Float, CultureInfo.CreateSpecificCulture("fr-FR"), out val)) return val;

            // Reached only when none of the three cultures accepts the text; the exception
            // propagates out of the loader, so no spectrum is returned.
            throw new FormatException("Unable to parse " + str);
        }

        private static DateTime ParseDateTime(string str)
        {
            // First a general parse with the current culture, then the day/month/year layout that
            // GetSpectrumAsEmsFormat writes, then a short month-name layout; the last uses
            // ParseExact and throws FormatException if it does not match.
            if (DateTime.TryParse(str, out var val)) return val;
            if (DateTime.TryParseExact(str, "dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out val))
            {
                return val;
            }
            val = DateTime.ParseExact(str, "dd-MMM-yyyy HH:mm", CultureInfo.InvariantCulture);

            return val;
        }

        /// <summary>
        ///     Saves the spectrum from the current instance to the path in <paramref name="filename" />.
        /// </summary>
        public void SaveAs(String filename)
        {
            // FileMode.Create replaces any existing file; the whole text is built in memory before
            // being written.
            using (var sw = new StreamWriter(new FileStream(filename, FileMode.Create)))
            {
                sw.Write(GetSpectrumAsEmsFormat());
            }
        }

        public string GetSpectrumAsEmsFormat()
        {
            // Numbers are written with invariant formatting, so a point is the decimal separator
            // whatever the user's culture.
            using (CultureOverrideFactory.GetRequestedCulture(CultureInfo.InvariantCulture))
            using (var sw = new StringWriter(CultureInfo.InvariantCulture))
            {
                sw.WriteLine("#FORMAT      : EMSA/MAS SPECTRAL DATA FILE");
                sw.WriteLine("#VERSION     : {0:0.0}", 1.0);
                sw.WriteLine("#TITLE       : {0}", Description);

                // A spectrum without a date is stamped with the current local time.
                var date = Date ?? DateTime.Now;
                // D2 pads day and month to two digits and leaves four-digit years intact, giving
                // dd/MM/yyyy and HH:mm:ss, which ParseDateTime's exact format can read back.
                sw.WriteLine("#DATE        : {0:D2}/{1:D2}/{2:D2}", date.Day, date.Month, date.Year);
                sw.WriteLine("#TIME        : {0:D2}:{1:D2}:{2:D2}", date.Hour, date.Minute, date.Second);
                sw.WriteLine("#NPOINTS     : {0}", ChannelCounts.Count);
                sw.WriteLine("#NCOLUMNS    : {0}", 8);
                // Units are written as keV because the stored calibration is already in keV, so a
                // reload applies no scaling.
                sw.WriteLine("#XUNITS      : keV");
                sw.WriteLine("#YUNITS      : Counts");
                sw.WriteLine("#XPERCHAN    : {0}", EnergyPerChannelKeV);
                sw.WriteLine("#OFFSET      : {0}", ZeroPeakEnergyOffsetKeV);
                sw.WriteLine("#CHOFFSET    : {0}", ZeroPeakChannelOffset);
                sw.WriteLine("#BEAMKV      : {0}", BeamKeV);
                if(BeamCurrentUnit == CurrentUnit.NA){
                    sw.WriteLine("#PROBECUR    : {0}", BeamCurrent);
                }
                else
                {
                    sw.WriteLine("#PROBECUR -NA: {0}", BeamCurrent);
                }
                sw.WriteLine("#ELEVANGLE   : {0}", DetectorAngle);
                sw.WriteLine("#AZIMANGLE   : 0");
                // Live time, real time and BSE lines are left out when null or NaN; a reload then
                // leaves liveTime and realTime null but sets BSE to 0.
                if (LiveTime.HasValue)
                {
                    if (!double.IsNaN(LiveTime.Value))
                        sw.WriteLine("#LIVETIME    : {0}", LiveTime.Value);
                }
                if (RealTime.HasValue)
                {
                    if (!double.IsNaN(RealTime.Value))
                        sw.WriteLine("#REALTIME    : {0}", RealTime.Value);
                }
                // Double-# lines still load, because the loader's pattern skips any number of
                // leading # characters.
                sw.WriteLine("##RTDET      : {0}", RtDet);
                sw.WriteLine("#EDSDET      : {0}", EdsDetectorValue);
                sw.WriteLine("##SYSTEM     : {0}", AcquisitionSystem);
                sw.WriteLine("##NOM_OFF    : 0");
                sw.WriteLine("##NOM_GAIN   : 20");
                if (Bse.HasValue)
                {
                    if (!double.IsNaN(Bse.Value))
                        sw.WriteLine("#BSE         : {0}", Bse.Value);
                }
                // MNFWHM is written only for a positive, non-NaN value.
                if (MnFWHMKv.HasValue)
                {
                    if (!double.IsNaN(MnFWHMKv.Value))
                    {
                        if (MnFWHMKv.Value > 0)
                            sw.WriteLine("##MNFWHM     : {0}", MnFWHMKv.Value);
                    }
                }
                // Guids are written through DatabaseGuidFactory.AsHexSqlReady, and only when set.
                if (GrainGuid != Guid.Empty)
                {
                    sw.WriteLine("##GRAINID    : {0}", DatabaseGuidFactory.AsHexSqlReady(GrainGuid));
                }
                if (ParticleGuid != Guid.Empty)
                {
                    sw.WriteLine("##PARTICLEID : {0}", DatabaseGuidFactory.AsHexSqlReady(ParticleGuid));
                }
                // These detector and noise lines are fixed constants, not taken from the instance.
                sw.WriteLine("#TACTLYR     : {0}", 0.045);
                sw.WriteLine("#TDEADLYR    : {0}", 8e-06);
                sw.WriteLine("##FANO       : {0}", 0.106);
                sw.WriteLine("#SPECTRUM    :          ");

                // Writes eight counts per row to match NCOLUMNS. Every value except a row's eighth
                // is followed by ", ", so a short last row ends in a separator, which the loader
                // skips as an empty piece.
                for (var i = 0; i < ChannelCounts.Count; i += 8)
                {
                    for (var j = 0; j < 8 && i + j < ChannelCounts.Count; j++)
                    {
                        var c   = ChannelCounts[i + j];
                        sw.Write(c);
                        if (j < 7) sw.Write(", ");
                    }

                    sw.WriteLine();
                }

                // ENDOFDATA closes the block; the loader stops storing counts when it reaches this
                // tag.
                sw.WriteLine("#ENDOFDATA   :");

                return sw.ToString();
            }
        }
    }
}
