/*
 * Builds per-key histograms from histograms added across threads. Each Add call merges the given
 * histogram, weighted by each proportion, into that thread's own dictionary under each key. The
 * first query folds every thread's dictionary into the shared one under a lock and ends
 * construction, after which Add fails its assertion. Queries then return per-key or summed
 * cumulative values over intensity ranges.
 */
using System.Collections.Generic;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Report;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Utils.Collections;
using System.Diagnostics;
using System.Linq;
using System;
using System.Threading;

namespace WelterenMineralModel.SampleProperties
{
	public class HistogramAggregator<T>
	{
		private readonly Dictionary<T, Histogram8Bit> _bseHistograms;
		private volatile bool _constructing;

		/// <summary>
		/// Tracking all values lets DoneConstructing enumerate every thread's dictionary, not only
		/// the calling thread's.
		/// </summary>
		private ThreadLocal<Dictionary<T, Histogram8Bit>> _bseHistogramsLocal = new ThreadLocal<Dictionary<T, Histogram8Bit>>(true);

		/// <param name="initialValue">Used for loading from persistence.</param>
		public HistogramAggregator(Dictionary<T, Histogram8Bit> initialValue = null)
		{
			_bseHistograms = initialValue ?? new Dictionary<T, Histogram8Bit>();
			// Loaded data counts as final, so only an aggregator built empty accepts Add.
			_constructing = initialValue == null;
		}

		public void Add(Histogram8Bit histogram, IEnumerable<KeyValuePair<T, double>> proportions)
		{
			Trace.Assert(_constructing);
			CreateTlsIfRequired();
			foreach (var keyvaluePair in proportions)
				AddToDict(keyvaluePair.Key, histogram, keyvaluePair.Value, _bseHistogramsLocal.Value);
		}

		void AddToDict(T key, Histogram8Bit histogram, double proportion, Dictionary<T, Histogram8Bit> dict)
		{
			// The first time a key is seen it gets an empty histogram, so that later calls
			// accumulate into it.
			if (!dict.TryGetValue(key, out var result))
			{
				result = new Histogram8Bit();
				dict[key] = result;
			}
			result.AddFrom(histogram, proportion);
		}

		void CreateTlsIfRequired()
		{
			if (!_bseHistogramsLocal.IsValueCreated)
				_bseHistogramsLocal.Value = new Dictionary<T, Histogram8Bit>();
		}

		public Histogram8Bit GetResult(T key)
		{
			DoneConstructing();
			_bseHistograms.TryGetValue(key, out var result);
			return result;
		}

		void DoneConstructing()
		{
			// This lock-free check lets finished aggregators skip the lock; the repeat inside
			// stops a second waiting thread from merging again.
			if (!_constructing)
				return;
			lock (_bseHistograms)
			{
				if (!_constructing)
					return;
				_bseHistogramsLocal.Values.ForEach(bv =>
				{
					bv.ForEach(mineralHistogram =>
					{
						// Thread-local entries already carry their proportions, so they merge at
						// weight 1.0.
						AddToDict(mineralHistogram.Key, mineralHistogram.Value, 1.0, _bseHistograms);
					});
				});
				var closingDown = _bseHistogramsLocal;
				_bseHistogramsLocal = new ThreadLocal<Dictionary<T, Histogram8Bit>>(true);
				closingDown.Dispose();
				_constructing = false;
			}
		}

		public Dictionary<T, double> GetResults(int bseThreshold)
		{
			DoneConstructing();
			// Clamping keeps the byte cast from wrapping: 300 becomes 255 and -5 becomes 0.
			var intensity = (byte)Math.Min(255, Math.Max(0, bseThreshold));
			return _bseHistograms.ToDictionary(x => x.Key, x => x.Value.CumulativeAtOrAbove(intensity));
		}

		public Dictionary<T, double> GetResults(IBseReporting bseReporting)
		{
			DoneConstructing();
			return _bseHistograms.ToDictionary(x => x.Key, x => bseReporting.MineralRanges.Select(range =>
			{
				var lower = Math.Max(0, range.LowBound);
				// A range of 10 to 20 passes lower 10 and upper 21.
				var upper = Math.Min(256, range.HighBound) + 1;
				return x.Value.CumulativeBetweenIncludesBounds(lower, upper);
			}).Sum());
		}

		public Dictionary<T, Histogram8Bit> GetHistograms()
		{
			DoneConstructing();
			// This returns the shared dictionary itself, so changes to it alter later results.
			return _bseHistograms;
		}

		public double GetSum(int min, int max)
		{
			var lower = Math.Max(0, min);
			var upper = Math.Min(256, max) + 1;
			DoneConstructing();
			return _bseHistograms.Sum(h => h.Value.CumulativeBetweenIncludesBounds(lower, upper));
		}
	}
}
