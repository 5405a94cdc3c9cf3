/*
 * Builds secondary-list reporting groups, either from a fixed default or from a three-column CSV
 * of list name, group name and mineral. CreateFromCsvFile runs a fixed pipeline: ReadContents
 * checks and reads the file, SplitLinesIntoColumns splits every line on commas,
 * CheckFirstLineIsCorrectlyFormatted validates the header, and each later row adds a mineral under
 * its group. Each stage reports failure through a SecondaryListParseStatus plus a null or false
 * return, and the first failure ends the pipeline. CreateFromCsvAndReturnDefaultIfParsingError
 * wraps this, either throwing or substituting the default definition.
 */
namespace WelterenMineralModel.Reporting.SecondaryLists
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Rendario.Applications.WelterenMineral.BasicTypes;

    /// <summary>
    /// Fixed label strings returned from getters; the trailing dots in the group and class labels
    /// are part of the values.
    /// </summary>
    public static class SecondaryListGeneratorConstants
    {
        public static string UnclassifiedMineral
        {
            get
            {
                return "Unclassified";
            }
        }

        public static string AllMineralsUnderGroup
        {
            get
            {
                return "Group.";
            }
        }

        public static string AllMineralsUnderClass
        {
            get
            {
                return "Class.";
            }
        }
    }

    public static class SecondaryListReportingGroupFactory
    {
        public enum SecondaryListParseStatus
        {
            Ok, 
            UnknownError, 
            FileDoesNotExist, 
            FileTooLarge, 
            FileEmpty, 
            MissingHeaderRow, 
            TooManyColumns, 
            TooFewColumns, 
            Column1HeaderWrong, 
            Column2HeaderWrong, 
            Column3HeaderWrong
        }

        /// <summary>
        /// Used only when a caller omits the filename in
        /// CreateFromCsvAndReturnDefaultIfParsingError.
        /// </summary>
        public const string DefaultSecondaryCsvFilename = @"c:\temp\secondarylist.csv";

        /// <summary>
        /// Lowercased once at type initialization, so comparisons lowercase the header cell too,
        /// and CheckFirstLineIsCorrectlyFormatted also compares case-insensitively.
        /// </summary>
        public static readonly string ExpectedColumnHeader1 = "Secondary List Name".ToLower();

        public static readonly string ExpectedColumnHeader2 = "Group Name".ToLower();

        public static readonly string ExpectedColumnHeader3 = "Mineral".ToLower();

        /// <summary>
        /// 256 * 1024 = 262144 bytes; a larger file is refused before it is read. The field is
        /// public and not readonly, so callers can change the limit at run time for every later
        /// read.
        /// </summary>
        public static long MaximumReadableFileBytes = 256 * 1024;

        /// <summary>
        /// Splitting happens on every comma with no quote handling, so a comma inside a field
        /// creates an extra column.
        /// </summary>
        private static char[] CsvSeparator = new[] { ',' };

        /// <summary>
        /// Pairs an expected header text with the status to report when that column's header
        /// differs.
        /// </summary>
        private struct ColumnDetails
        {
            public string ColumnName;
            public SecondaryListParseStatus ParseStatusIfWrong;
        }

        /// <summary>
        /// Creates a new default definition on every access.
        /// </summary>
        public static ISecondaryListReportingGroupDefinition BmlDefault
        {
            get
            {
                return new DefaultBmlCopperSulfideSecondaryReportGroups();
            }
        }

        /// <summary>
        /// Returns null on any failure, with parseStatus giving the reason. throwOnBadFormat only
        /// affects exceptions raised while reading the file, which are then rethrown instead of
        /// mapped to UnknownError.
        /// </summary>
        public static ISecondaryListReportingGroupDefinition CreateFromCsvFile(IFileSystem fileSystem, string csvFilename, bool throwOnBadFormat, out SecondaryListParseStatus parseStatus)
        {
            string[] lines;
            if (!ReadContents(fileSystem, csvFilename, out lines, throwOnBadFormat, out parseStatus))
            {
                return null;
            }

            var splitLines = SplitLinesIntoColumns(lines, out parseStatus);
            if (null == splitLines)
            {
                return null;
            }

            // A lone header row is rejected here as MissingHeaderRow; ReadContents already rejects
            // one-line files the same way.
            if (splitLines.Count <= 1)
            {
                parseStatus = SecondaryListParseStatus.MissingHeaderRow;
                return null;
            }

            if (!CheckFirstLineIsCorrectlyFormatted(splitLines[0], out parseStatus))
            {
                return null;
            }

            var result = new GeneratedSecondaryReportingGroupDefinitions();

            // Row 0 is the header, so data starts at 1, and any fourth column is ignored.
            for (int i = 1; i < splitLines.Count; i++)
            {
                var cols = splitLines[i];

                var secondaryListName = cols[0].Trim();
                var groupName = cols[1].Trim();
                var mineralName = cols[2].Trim();
                result.SecondaryListName = secondaryListName; // Not ideal, silently overwrites. We assume user has been sensible

                List<string> mineralsUnderGroup;
                // Groups are created the first time their name appears, in the row order of the
                // file.
                if (!result.ReportingGroups.TryGetValue(groupName, out mineralsUnderGroup))
                {
                    result.ReportingGroups[groupName] = mineralsUnderGroup = new List<string>();
                }

                // Minerals are deduplicated case-insensitively within a group after trimming; for
                // example, rows 'Pyrite' then ' pyrite' keep only 'Pyrite', the first spelling.
                var nameIsAlreadyPresent = mineralsUnderGroup.Any(existingMineral => existingMineral.ToLower() == mineralName.ToLower());
                if (!nameIsAlreadyPresent)
                {
                    mineralsUnderGroup.Add(mineralName);
                }
            }

            parseStatus = SecondaryListParseStatus.Ok;
            return result;
        }

        private static bool CheckFirstLineIsCorrectlyFormatted(string[] firstLine, out SecondaryListParseStatus parseStatus)
        {
            var expectedColumns = new[]
                {
                    new ColumnDetails { ColumnName = ExpectedColumnHeader1, ParseStatusIfWrong = SecondaryListParseStatus.Column1HeaderWrong }, 
                    new ColumnDetails { ColumnName = ExpectedColumnHeader2, ParseStatusIfWrong = SecondaryListParseStatus.Column2HeaderWrong }, 
                    new ColumnDetails { ColumnName = ExpectedColumnHeader3, ParseStatusIfWrong = SecondaryListParseStatus.Column3HeaderWrong }
                };

            // Only the first three cells are checked, so a fourth header cell may hold anything.
            if (firstLine.Length < expectedColumns.Length)
            {
                parseStatus = SecondaryListParseStatus.TooFewColumns;
                return false;
            }

            for (int col = 0; col < expectedColumns.Length; col++)
            {
                // Trimming, ToLower and the ignore-case flag together make 'Group Name ' and
                // 'GROUP NAME' match; the first mismatching column decides the status.
                if (0 != string.Compare(firstLine[col].Trim().ToLower(), expectedColumns[col].ColumnName, true))
                {
                    parseStatus = expectedColumns[col].ParseStatusIfWrong;
                    return false;
                }
            }

            parseStatus = SecondaryListParseStatus.Ok;
            return true;
        }

        /// <summary>
        /// Checks run in a fixed order (existence, size, read, emptiness, line count), so the size
        /// check stops a large file before its contents are loaded.
        /// </summary>
        private static bool ReadContents(IFileSystem fileSystem, string csvFilename, out string[] lines, bool throwOnBadFormat, out SecondaryListParseStatus parseStatus)
        {
            lines = null;

            try
            {
                if (!fileSystem.FileExists(csvFilename))
                {
                    parseStatus = SecondaryListParseStatus.FileDoesNotExist;
                    return false;
                }

                if (fileSystem.GetFileSize(csvFilename) > MaximumReadableFileBytes)
                {
                    parseStatus = SecondaryListParseStatus.FileTooLarge;
                    return false;
                }

                lines = fileSystem.ReadAllLines(csvFilename);
                // A null result and zero lines both report FileEmpty.
                if (null == lines || !lines.Any())
                {
                    parseStatus = SecondaryListParseStatus.FileEmpty;
                    return false;
                }

                // One line, even a valid header, is reported as MissingHeaderRow, so at least one
                // data row must follow it.
                if (lines.Length <= 1)
                {
                    parseStatus = SecondaryListParseStatus.MissingHeaderRow;
                    return false;
                }
            }
            catch (Exception)
            {
                // With throwOnBadFormat set, the bare throw rethrows the original exception with
                // its stack; otherwise any exception from the file system calls becomes
                // UnknownError.
                if (throwOnBadFormat)
                {
                    throw;
                }
                parseStatus = SecondaryListParseStatus.UnknownError;
                return false;
            }

            parseStatus = SecondaryListParseStatus.Ok;
            return true;
        }

        /// <summary>
        /// Returns null at the first line whose field count is neither 3 nor 4, reporting
        /// TooManyColumns; a blank line splits into one field and so fails the whole file.
        /// </summary>
        private static List<string[]> SplitLinesIntoColumns(string[] lines, out SecondaryListParseStatus parseStatus)
        {
            var result = new List<string[]>(lines.Length);

            foreach (var line in lines)
            {
                var cols = line.Split(CsvSeparator);

                const int ExpectedColumnCount = 3;
                const int PermittedExtraColumnCount = 1;
                // Example: 'List,Group,Pyrite,' splits into four fields, the last one empty, and
                // is accepted.
                if (cols.Length != ExpectedColumnCount && cols.Length != ExpectedColumnCount + PermittedExtraColumnCount)
                {
                    parseStatus = SecondaryListParseStatus.TooManyColumns;
                    return null;
                }

                result.Add(cols);
            }

            parseStatus = SecondaryListParseStatus.Ok;
            return result;
        }

        /// <summary>
        /// With throwOnBadFormat false, every parse failure falls back to the default definition
        /// and the status is discarded. With it true, read exceptions propagate from ReadContents
        /// and every other failure throws FileFormatException naming the file and the status.
        /// </summary>
        public static ISecondaryListReportingGroupDefinition CreateFromCsvAndReturnDefaultIfParsingError(
            IFileSystem fileSystem, 
            string csvFilename = DefaultSecondaryCsvFilename, 
            bool throwOnBadFormat = false)
        {
            SecondaryListParseStatus parseStatus;
            var result = CreateFromCsvFile(fileSystem, csvFilename, throwOnBadFormat, out parseStatus);

            if (null == result)
            {
                if (throwOnBadFormat)
                {
                    throw new System.IO.FileFormatException(string.Format("Unable to parse the CSV data from {0} (Parsing Status = {1})", csvFilename, parseStatus));
                }
                result = BmlDefault;
            }

            return result;
        }
    }
}
