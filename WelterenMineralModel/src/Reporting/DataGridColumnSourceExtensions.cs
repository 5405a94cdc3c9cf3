/*
 * Lines up one column's values with a grid's rows by sequence number rather than by position.
 */
using System;
using System.Collections.Generic;

namespace WelterenMineralModel.Reporting
{
    public static class DataGridColumnSourceExtensions
    {

        /// <summary>
        /// Throws when the column's sequence numbers and values differ in count. It maps each
        /// sequence number to its value, keeping the last value for a repeated number. It then
        /// returns one value per row header in row order, with 0 where the column has no entry.
        /// Example: column numbers 1 and 3 holding 10 and 30, against rows 1, 2, 3, give 10, 0, 30.
        /// </summary>
        public static List<double> GetAlignedData(this IDataGridColumnSource dataGridColumnSource,
            List<double> rowHeaderSequenceNumbers)
        {
            var data = dataGridColumnSource.GetData();
            var columnDataSequenceNumbers = dataGridColumnSource.GetSequenceNumbers();
            if (columnDataSequenceNumbers.Count != data.Count)
            {
                throw new ArgumentOutOfRangeException("Must have same number of elements");
            }

            // Keys are objects, so a boxed row number finds a key only when both its type and its
            // value match.
            var metaDataMap = new Dictionary<object, double>();
            for (int i = 0; i < columnDataSequenceNumbers.Count; i++)
            {
                metaDataMap[columnDataSequenceNumbers[i]] = data[i];
            }

            var returnList = new List<double>(rowHeaderSequenceNumbers.Count);
            foreach (var sequenceNumber in rowHeaderSequenceNumbers)
            {
                if (!metaDataMap.TryGetValue(sequenceNumber, out var val))
                {
                    val = 0;
                }

                returnList.Add(val);
            }

            return returnList;
        }
    }
}
