/*
 * Builds an EmsSpectrum from an SPX XML spectrum file. LoadFromFile locates the spectrum
 * ClassInstance and its header sections with GetClassInstanceElement and GetElement, which throw
 * when a section is missing. It then reads times, zero-peak position, detector type, primary
 * energy, elevation angle, date, calibration and channel counts, parsing numbers with
 * ParseDouble's culture fallbacks. It can move the zero peak to channel 0, derives the zero-peak
 * energy, and passes everything to the constructor plus an object initializer. Dates go through
 * ParseDateTime, which tries exact formats before a lenient parse.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using Rendario.Applications.WelterenMineral.BasicTypes.Hardware;
using Rendario.Applications.WelterenMineral.BasicTypes.XrayAnalysis;
using Rendario.Applications.WelterenMineral.Utils;

namespace Rendario.Applications.WelterenMineral.BasicTypes
{
    public class SpxSpectrum : EmsSpectrum
    {
        public SpxSpectrum(IEnumerable<long> rawSpectrum, int zeroPeakChannelOffset, double energyPerChannelKeV, double beamVoltageKeV,
            double? liveTime, double? realTime, double? bse, string description, double? mnfwhm, double zeroPeakEnergyOffsetKv)
            : base(rawSpectrum, zeroPeakChannelOffset, energyPerChannelKeV, beamVoltageKeV, liveTime, realTime, bse, description, mnfwhm, zeroPeakEnergyOffsetKv)
        { }

        /// <summary>
        /// Every section read below is required: a missing or duplicated one throws, so a partial
        /// file is never returned as a spectrum. Values that are not read from the file keep the
        /// defaults declared here.
        /// </summary>
        public static SpxSpectrum LoadFromFile(string filePath, bool removeZeroPeakOffset)
        {
            XmlDocument xmlFile = new XmlDocument();
            // XmlDocument.Load throws for a missing file or malformed XML, before any parsing
            // starts.
            xmlFile.Load(filePath);

            XmlNode root = xmlFile.DocumentElement;

            int channelCount = 0;
            int channelIndex = 0;
            int zeroPeakChannelIndex = 0;

            string spectrumName = null;
            
            double? liveTime = null;
            double? realTime = null;

            double beamVoltageKv = 0;

            double ampCurrent = 0;
            CurrentUnit ampCurrentUnit = CurrentUnit.NA;

            double detectorElevationAngle = 0;
            double linearCalibrationXm = 0;
            double sigmaAbs;
            double sigmaLin;
            double? mnfwhm = 0;
            double? bse = 0;
            double primaryEnergy = 0;

            string rtdetector = null;
            string edxSemInfo = null;
            string edxDetector = null;
            string acquisitionSystem = null;

            long[] channelValues = {};

            DateTime? spectrumDateTime = null;
            string date = null;
            string time = null;

            double cp = 1.0;

            // Parse the document
            XmlNode spectrum = GetClassInstanceElement(root.SelectNodes("*"), "TRTSpectrum");
            // GetClassInstanceElement throws rather than returning null, so once it returns, this
            // check and the later ones like it pass.
            if (spectrum != null)
            {
                // The spectrum takes the file name without extension, so "data/sample1.spx" gives
                // "sample1".
                spectrumName = Path.GetFileNameWithoutExtension(filePath);

                XmlNode headeredClass = GetElement(spectrum.ChildNodes, "TRTHeaderedClass");
                if (headeredClass != null)
                {
                    XmlNode hardwareHeader = GetClassInstanceElement(headeredClass.ChildNodes, "TRTSpectrumHardwareHeader");
                    if (hardwareHeader != null)
                    {
                        XmlNode realTimeNode = GetElement(hardwareHeader.ChildNodes, "RealTime");
                        // The stored value is divided by 1000, so 60000 becomes 60; the live time
                        // below is read the same way.
                        realTime = ParseDouble(realTimeNode.InnerText) /1000;

                        XmlNode liveTimeNode = GetElement(hardwareHeader.ChildNodes, "LifeTime");
                        liveTime = ParseDouble(liveTimeNode.InnerText) / 1000;

                        XmlNode deadTimeNode = GetElement(hardwareHeader.ChildNodes, "DeadTime");
                        double deadTime = ParseDouble(deadTimeNode.InnerText) / 1000;

                        XmlNode zeroPeakChannelNode = GetElement(hardwareHeader.ChildNodes, "ZeroPeakPosition");
                        // Parsed with NumberStyles.Any in the current culture; this index later
                        // drives the offset removal and the zero-peak energy.
                        zeroPeakChannelIndex = Int32.Parse(zeroPeakChannelNode.InnerText, NumberStyles.Any);
                    }

                    XmlNode detectorHeader = GetClassInstanceElement(headeredClass.ChildNodes, "TRTDetectorHeader");
                    if (detectorHeader != null)
                    {
                        var typeNode = GetElement(detectorHeader.ChildNodes, "Type");
                        edxDetector = typeNode.InnerText;
                        // The raw detector type is normalized through DeviceNameMangler before it
                        // is stored on the spectrum.
                        edxDetector = DeviceNameMangler.GetXrayDetectorName(edxDetector);
                    }

                    XmlNode science = GetClassInstanceElement(headeredClass.ChildNodes, "TRTESMAHeader");
                    if (science != null)
                    {
                        var primaryEnergyNode = GetElement(science.ChildNodes, "PrimaryEnergy");
                        // Primary energy becomes the beam voltage handed to the constructor, after
                        // negative values are clamped to 0.
                        primaryEnergy = ParseDouble(primaryEnergyNode.InnerText);

                        var elevationAngleNode = GetElement(science.ChildNodes, "ElevationAngle");
                        detectorElevationAngle = ParseDouble(elevationAngleNode.InnerText);
                    }
                }

                XmlNode spectrumHeader = GetClassInstanceElement(spectrum.ChildNodes, "TRTSpectrumHeader");
                if (spectrumHeader != null)
                {
                    var dateNode = GetElement(spectrumHeader.ChildNodes, "Date");
                    date = dateNode.InnerText;

                    var timeNode = GetElement(spectrumHeader.ChildNodes, "Time");
                    time = timeNode.InnerText;

                    var channelCountNode = GetElement(spectrumHeader.ChildNodes, "ChannelCount");
                    // Parsed with the current culture; it sizes the channel array below.
                    channelCount = Int32.Parse(channelCountNode.InnerText);

                    var calibLinNode = GetElement(spectrumHeader.ChildNodes, "CalibLin");
                    linearCalibrationXm = ParseDouble(calibLinNode.InnerText);

                    var sigmaAbsNode = GetElement(spectrumHeader.ChildNodes, "SigmaAbs");
                    sigmaAbs = ParseDouble(sigmaAbsNode.InnerText);

                    var sigmaLinNode = GetElement(spectrumHeader.ChildNodes, "SigmaLin");
                    sigmaLin = ParseDouble(sigmaLinNode.InnerText);

                    // MnFWHM is derived from SigmaAbs and SigmaLin by the resolution type rather
                    // than read from the file.
                    var resolution = new BrukerEdsEnergyResolution { SigmaAbs = sigmaAbs, SigmaLin = sigmaLin }; 
                    mnfwhm = resolution.MnFWHM;
                }

                XmlNode channels = GetElement(spectrum.ChildNodes, "Channels");
                if (channels != null)
                {
                    string channelText = channels.InnerText;
                    // Sized from ChannelCount: fewer stored values leave trailing zeros, and more
                    // throw IndexOutOfRangeException.
                    channelValues = new long[channelCount];
                    char[] channelSeparator = { '\0' };
                    // A semicolon anywhere in the text selects ';' as separator, otherwise ',' is
                    // used. For example, "12;0;7" and "12,0,7" both give 12, 0, 7, and with ';'
                    // separators comma decimals such as "0,5" stay intact for ParseDouble.
                    if (channelText.Contains(";"))
                    {
                        channelSeparator[0] = ';';
                    }
                    if (channelSeparator[0] == '\0')
                    {
                        channelSeparator[0] = ',';
                    }
                    foreach (string count in channelText.Split(channelSeparator)) // no distinction for en-US or other world cultures
                    {
                        string trimmed = count.Trim();
                        // Empty pieces, such as after a trailing separator, are skipped and do not
                        // advance channelIndex.
                        if (trimmed.Length > 0)
                        {
                            // Math.Round uses banker's rounding here, so 2.5 gives 2 and 3.5 gives
                            // 4.
                            long c = ((int)Math.Round(ParseDouble(trimmed), 0));
                            channelValues[channelIndex++] = c;
                        }
                    }
                }
            }

            if (cp != 1.0)
            {
                linearCalibrationXm /= cp;
                mnfwhm = mnfwhm / cp;
            }

            // The channel data and zero-peak index go to Offset and RemoveZeroPoint. Resetting the
            // index afterwards makes the zero-peak energy below 0 and gives the constructor an
            // offset of 0.
            if (removeZeroPeakOffset && zeroPeakChannelIndex != 0)
            {
                Offset(channelValues, zeroPeakChannelIndex);
                RemoveZeroPoint(channelValues, zeroPeakChannelIndex);
                zeroPeakChannelIndex = 0;
            }

            if (!String.IsNullOrEmpty(date))
            {
                // A date without a time matches none of the exact formats, which all include a
                // time, so it falls through to the lenient parse.
                string combinedDate = String.IsNullOrEmpty(time) ? date : $"{date} {time}";
                spectrumDateTime = ParseDateTime(combinedDate);
            }

            // Energy at channel 0 relative to the zero peak: CalibLin 0.01 keV per channel with
            // the zero peak at channel 96 gives -0.96 keV.
            var zeroPeakEnergy = -linearCalibrationXm * zeroPeakChannelIndex;
            if (primaryEnergy < 0)
            {
                primaryEnergy = 0;
            }

            return new SpxSpectrum(channelValues, zeroPeakChannelIndex, linearCalibrationXm, primaryEnergy, liveTime, realTime, bse, spectrumName, mnfwhm, zeroPeakEnergy)
            {
                RtDet = rtdetector,
                EdsDetectorValue = edxDetector,
                AcquisitionSystem = acquisitionSystem,
                DetectorAngle = detectorElevationAngle,
                BeamCurrent = ampCurrent,
                BeamCurrentUnit = ampCurrentUnit,
                Date = spectrumDateTime
            };
        }

        /// <summary>
        /// Searches only the given nodes, not their descendants, for a ClassInstance element whose
        /// Type attribute equals typeName. SingleOrDefault throws InvalidOperationException if two
        /// match, and no match throws the Exception below.
        /// </summary>
        private static XmlNode GetClassInstanceElement(XmlNodeList nodes, string typeName)
        {
            var element = nodes.Cast<XmlNode>().SingleOrDefault(
                node => node.Name == "ClassInstance" && node.NodeType == XmlNodeType.Element && node.Attributes != null &&
                        node.Attributes["Type"].Value == typeName);

            if (element == null)
            {
                // This is a bad sign for the spectrum file, we'll not load it
                throw new Exception(string.Format("Unable to find '{0}' ClassInstance in this spectrum file.", typeName));
            }
            return element;
        }

        /// <summary>
        /// Same lookup by element name among the direct nodes only: more than one match throws
        /// InvalidOperationException, and none throws Exception.
        /// </summary>
        private static XmlNode GetElement(XmlNodeList nodes, string elementName)
        {
            var element = nodes.Cast<XmlNode>().SingleOrDefault(
                node => node.Name == elementName && node.NodeType == XmlNodeType.Element);

            if (element == null)
            {
                // This is a bad sign for the spectrum file, we'll not load it
                throw new Exception(string.Format("Unable to find '{0}' element in this spectrum file.", elementName));
            }
            return element;
        }

        /// <summary>
        /// Tries the current culture, then the invariant culture, then fr-FR, catching only
        /// FormatException between attempts. Under en-US, "1,5" fails twice because
        /// NumberStyles.Float allows no group separators, and fr-FR then reads it as 1.5. Under
        /// de-DE, "1.5" fails first and the invariant culture reads 1.5. If all three fail, the
        /// last FormatException propagates.
        /// </summary>
        private static double ParseDouble(string str)
        {
            try
            {
                return Double.Parse(str, NumberStyles.Float);
            }
            catch (FormatException)
            {
                try
                {
                    return Double.Parse(str, NumberStyles.Float, CultureInfo.InvariantCulture);
                }
                catch (FormatException)
                {
                    // Eval last minute when other formats failed
                    return Double.Parse(str, NumberStyles.Float, CultureInfo.CreateSpecificCulture("fr-FR"));
                }
            }
        }

        /// <summary>
        /// Tries each exact format in order, then a lenient parse, and never throws for unparseable
        /// text.
        /// </summary>
        private static DateTime ParseDateTime(string str)
        {
            using (CultureOverrideFactory.GetInvariantCulture())
            {
                DateTime result;

                // Only issue is that Spx can be either in western or eastern format:
                // t + "." : eastern
                // t + "/" : western

                string[] bruker =
                {
                    "d.M.yyyy H:m:s", "d.M.yyyy H:m:ss", "d.M.yyyy H:mm:s", "d.M.yyyy H:mm:ss", "d.M.yyyy HH:m:s", "d.M.yyyy H:m:ss", "d.M.yyyy H:mm:s", "d.M.yyyy H:mm:ss", "d.M.yyyy HH:m:s", "d.M.yyyy HH:m:ss", "d.M.yyyy HH:mm:s", "d.M.yyyy HH:mm:ss",
                    "d.MM.yyyy H:m:s", "d.MM.yyyy H:m:ss", "d.MM.yyyy H:mm:s", "d.MM.yyyy H:mm:ss", "d.MM.yyyy HH:m:s", "d.MM.yyyy H:m:ss", "d.MM.yyyy H:mm:s", "d.MM.yyyy H:mm:ss", "d.MM.yyyy HH:m:s", "d.MM.yyyy HH:m:ss", "d.MM.yyyy HH:mm:s", "d.MM.yyyy HH:mm:ss",
                    "dd.M.yyyy H:m:s", "dd.M.yyyy H:m:ss", "dd.M.yyyy H:mm:s", "dd.M.yyyy H:mm:ss", "dd.M.yyyy HH:m:s", "dd.M.yyyy H:m:ss", "dd.M.yyyy H:mm:s", "dd.M.yyyy H:mm:ss", "dd.M.yyyy HH:m:s", "dd.M.yyyy HH:m:ss", "dd.M.yyyy HH:mm:s", "dd.M.yyyy HH:mm:ss",
                    "dd.MM.yyyy H:m:s", "dd.MM.yyyy H:m:ss", "dd.MM.yyyy H:mm:s", "dd.MM.yyyy H:mm:ss", "dd.MM.yyyy HH:m:s", "dd.MM.yyyy H:m:ss", "dd.MM.yyyy H:mm:s", "dd.MM.yyyy H:mm:ss", "dd.MM.yyyy HH:m:s", "dd.MM.yyyy HH:m:ss", "dd.MM.yyyy HH:mm:s", "dd.MM.yyyy HH:mm:ss",
                    "d-MMM-yyyy H:m", "d-MMM-yyyy H:mm", "d-MMM-yyyy HH:m", "d-MMM-yyyy HH:mm", "dd-MMM-yyyy H:m", "dd-MMM-yyyy H:mm", "dd-MMM-yyyy HH:m", "dd-MMM-yyyy HH:mm"
                };

                // The first exact format that fits wins, read with the invariant culture and
                // DateTimeStyles.AssumeLocal, so dotted text is always read day before month and
                // gets a local kind.
                foreach (var format in bruker)
                {
                    if (DateTime.TryParseExact(str, format, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out result))
                        return result;
                }

                // Other dates (e.g. western, with "/") are left to the lenient parse, which would
                // read a dotted day-first date month-first, so it comes after the exact formats.
                if (DateTime.TryParse(str, out result))
                    return result;

                // Text that fits no format yields the current local time instead of an error.
                return DateTime.Now;
            }
        }
    }
}
