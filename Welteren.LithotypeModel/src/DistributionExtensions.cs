using System;
using System.Collections.Generic;
using System.Linq;

namespace Welteren.LithotypeModel
{
    public static class DistributionExtensions
    {
        /// <summary>
        /// Sums the weights per key and divides by the total weight, so the fractions sum to 1.
        /// </summary>
        public static IEnumerable<Tuple<TKey, double>> Distribution<TKey>(this IEnumerable<Tuple<TKey, double>> weighted)
        {
            var sums = weighted.GroupBy(w => w.Item1, w => w.Item2).Select(g => Tuple.Create(g.Key, g.Sum())).ToList();
            var total = sums.Sum(s => s.Item2);
            return sums.Select(s => Tuple.Create(s.Item1, s.Item2 / total));
        }

        /// <summary>
        /// Sums the weights per (group, key) pair and divides by the group's total weight, so the
        /// fractions sum to 1 within each group.
        /// </summary>
        public static IEnumerable<Tuple<TGroup, TKey, double>> Distribution<TGroup, TKey>(this IEnumerable<Tuple<TGroup, TKey, double>> weighted)
        {
            return weighted.GroupBy(w => w.Item1).SelectMany(group =>
            {
                var total = group.Sum(w => w.Item3);
                return group.GroupBy(w => w.Item2, w => w.Item3).Select(g => Tuple.Create(group.Key, g.Key, g.Sum() / total));
            }).ToList();
        }

        /// <summary>
        /// The values of a two-dimensional array, row by row.
        /// </summary>
        public static IEnumerable<T> AsEnumerable<T>(this T[,] values)
        {
            return values.Cast<T>();
        }
    }
}
