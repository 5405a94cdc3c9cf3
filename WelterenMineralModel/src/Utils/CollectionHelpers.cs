using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Rendario.Applications.WelterenMineral.Utils
{
    public static class CollectionHelpers
    {
        /// <summary>
        /// Adds the amount to the key's running total (a missing key starts at 0).
        /// </summary>
        public static void AddToTotal<TKey>(this IDictionary<TKey, double> totals, TKey key, double amount)
        {
            totals.TryGetValue(key, out var total);
            totals[key] = total + amount;
        }

        /// <summary>
        /// Copies the entries of the source into the dictionary, emptying it first when asked.
        /// </summary>
        public static void CopyFrom<TKey, TValue>(this IDictionary<TKey, TValue> target, IEnumerable<KeyValuePair<TKey, TValue>> source, bool clearFirst)
        {
            var entries = source.ToList();
            if (clearFirst)
            {
                target.Clear();
            }

            foreach (var entry in entries)
            {
                target[entry.Key] = entry.Value;
            }
        }

        /// <summary>
        /// Adds each entry; a key already present throws, as Add does.
        /// </summary>
        public static void AddRange<TKey, TValue>(this IDictionary<TKey, TValue> target, IEnumerable<KeyValuePair<TKey, TValue>> source)
        {
            foreach (var entry in source)
            {
                target.Add(entry.Key, entry.Value);
            }
        }

        /// <summary>
        /// A partitioner that takes items off the collection as they come, one at a time, until it
        /// is marked complete (so Parallel.ForEach does not buffer ahead).
        /// </summary>
        public static Partitioner<T> GetConsumingPartitioner<T>(this BlockingCollection<T> collection)
        {
            return Partitioner.Create(collection.GetConsumingEnumerable(), EnumerablePartitionerOptions.NoBuffering);
        }

        /// <summary>
        /// The n-th items of all the sequences together, for as long as every sequence has one.
        /// </summary>
        public static IEnumerable<T[]> ZipMultiple<T>(this IEnumerable<IEnumerable<T>> sequences)
        {
            var enumerators = sequences.Select(s => s.GetEnumerator()).ToList();
            try
            {
                while (enumerators.Count > 0 && enumerators.All(e => e.MoveNext()))
                {
                    yield return enumerators.Select(e => e.Current).ToArray();
                }
            }
            finally
            {
                enumerators.ForEach(e => e.Dispose());
            }
        }

        /// <summary>
        /// Sets every pixel of the bitmap to the colour.
        /// </summary>
        public static void SetAllPixels(this Bitmap bitmap, Color colour)
        {
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                using (var brush = new SolidBrush(colour))
                {
                    graphics.FillRectangle(brush, 0, 0, bitmap.Width, bitmap.Height);
                }
            }
        }
    }
}

namespace Rendario.Applications.WelterenMineral.BasicTypes
{
    public static class Histogram8BitExtensions
    {
        /// <summary>
        /// The counts of the grey levels from the given one up.
        /// </summary>
        public static double CumulativeAtOrAbove(this Histogram8Bit histogram, byte greyLevel)
        {
            return histogram.Data.Skip(greyLevel).Sum();
        }

        /// <summary>
        /// The counts of the grey levels from lower to upper, both included (clipped to 0..255).
        /// </summary>
        public static double CumulativeBetweenIncludesBounds(this Histogram8Bit histogram, int lower, int upper)
        {
            var first = System.Math.Max(0, lower);
            var last = System.Math.Min(histogram.Data.Length - 1, upper);
            return last < first ? 0 : histogram.Data.Skip(first).Take(last - first + 1).Sum();
        }
    }
}
