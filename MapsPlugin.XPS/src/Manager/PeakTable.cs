namespace MapsPlugin.XPS.Manager
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    public class Peak
    {
        public Peak(IEnumerable<string> fields)
        {
            this.Fields = fields.ToList();
        }

        public List<string> Fields { get; }
    }

    /// <summary>
    /// The peaks fitted to a spectrum: named columns and one row of fields per peak.
    /// </summary>
    public class PeakTable
    {
        public List<string> ColumnNames { get; } = new List<string>();

        public List<Peak> Rows { get; } = new List<Peak>();
    }

    /// <summary>
    /// Reads a peak table exported as text: a header line of column names, then one line per peak, the fields
    /// separated by tabs (or by commas when the header has no tab). Blank lines are skipped.
    /// </summary>
    public static class PeakTableReader
    {
        public static PeakTable Read(string path)
        {
            var lines = File.ReadAllLines(path).Where(l => !string.IsNullOrWhiteSpace(l)).ToList();
            var table = new PeakTable();
            if (lines.Count == 0)
            {
                return table;
            }

            var separator = lines[0].Contains('\t') ? '\t' : ',';
            table.ColumnNames.AddRange(lines[0].Split(separator).Select(c => c.Trim()));
            foreach (var line in lines.Skip(1))
            {
                table.Rows.Add(new Peak(line.Split(separator).Select(f => f.Trim())));
            }

            return table;
        }
    }
}
