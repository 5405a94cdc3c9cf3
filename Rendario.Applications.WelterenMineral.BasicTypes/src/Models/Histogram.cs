/*
 * Stores a histogram whose bin lower edges (X) and bin values (Y) are saved as BinaryFormatter
 * byte arrays in the DataX and DataY columns, with in-memory arrays that are rebuilt whenever the
 * byte array reference changes. Values can be added only inside a batch: LockForBatchUpdates
 * registers a token, AddValue and AddFrom write straight into the cached Y array with an
 * interlocked add, and disposing the last token serialises Y back into DataY. Bin lookup assumes
 * evenly spaced edges, uses the bounds from GetBounds, and clamps values outside the range to the
 * end bins.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Rendario.Applications.WelterenMineral.Utils;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    [Table("Histogram")]
    public class Histogram : DataModelBase
    {
#pragma warning disable 649
        public Histogram()
        {
        }

        /// <summary>
        /// When initialiseY is true, Y starts as a zeroed array of the same length. An empty x
        /// fails in GetBounds when it reads x[0].
        /// </summary>
        private Histogram(float[] x, bool initialiseY)
        {
            X = x;
            if (initialiseY)
                Y = new double[x.Length];
            GetBounds(x);
        }

        public Histogram(float[] x)
            : this(x, true)
        {
        }

        /// <summary>
        /// The base constructor has already set X before this length check runs. For x of length 4
        /// and y of length 3, the check throws.
        /// </summary>
        public Histogram(float[] x, double[] y)
            : this(x, false)
        {
            if (x.Length != y.Length)
                throw new ArgumentException($"x.Length ({x.Length}) must equal y.Length ({y.Length})");
            Y = y;
        }

        /// <summary>
        /// Out-of-range values are clamped to the nearest end bin rather than throwing.
        /// </summary>
        public double this[float value]
        {
            get
            {
                var bin = GetBin(value);
                return Y[bin];
            }
        }

        public void AddOne(float value) => AddValue(value, 1);

        /// <summary>
        /// NaN is dropped before the lock check, so a NaN value never throws, even outside a batch.
        /// The cast only works because Y returns the cache array itself, so the increment lands in
        /// the cache and reaches DataY only when the batch ends.
        /// </summary>
        public void AddValue(double value, double increment)
        {
            if (Double.IsNaN(value)) return;
            if (!IsLockedForBatchUpdates)
                throw new NotSupportedException("You cannot call Add without locking the histogram first");
            var bin = GetBin(value);
            double[] yData = Y as double[];
            Add(ref yData[bin], increment);
        }

        /// <summary>
        /// Example with edges 0..255 and bounds 0 and 256: 255 goes to bin 255, 300 is clamped to
        /// 255, and -5 is clamped to 0.
        /// </summary>
        public int GetBin(double value) => Math.Max(0, Math.Min(X.Count - 1, GetUnboundedBin(value)));

        /// <summary>
        /// The cast truncates toward zero, so -0.5 gives bin 0. With bounds 0 and 8 over 4 bins, 5
        /// gives (5/8)*4 = 2.5, which truncates to 2.
        /// </summary>
        protected virtual int GetUnboundedBin(double value)
        {
            var valueAboveMin = value - _minValue;
            var range = _maxValue - _minValue;
            return (int)((valueAboveMin / range) * X.Count);
        }

        /// <summary>
        /// Called while the set lock is already held by the disposing token; Monitor locks are
        /// re-entrant, so taking it again here does not block.
        /// </summary>
        private void SynchroniseFrequencyCache()
        {
            lock (_batchUpdates)
            {
                IReadOnlyList<double> y = Y;
                SetYData(y);
            }
        }

        /// <summary>
        /// Separate locks let the X and Y caches be rebuilt independently of each other.
        /// </summary>
        private readonly object _dataXCacheLock = new object();
        private readonly object _dataYCacheLock = new object();

        /// <summary>
        /// Each call adds a new token, so batches can nest; the histogram stays locked until every
        /// token is disposed.
        /// </summary>
        public IDisposable LockForBatchUpdates() => new HistogramLockCount(_batchUpdates, this);

        public bool IsLockedForBatchUpdates => _batchUpdates.Any();

        /// <summary>
        /// Array Equals compares references, so only a different array instance counts as a change.
        /// That new reference then makes the X getter deserialise again.
        /// </summary>
        [Column("DataX")]
        public virtual byte[] DataX
        {
            get => _dataX;
            set
            {
                if (Equals(_dataX, value)) return;
                _dataX = value;
                OnPropertyChanged(nameof(X));
                OnPropertyChanged("Item");
                OnPropertyChanged(nameof(Length));
                OnPropertyChanged(nameof(DataX));
            }
        }

        [Column("DataY")]
        public virtual byte[] DataY
        {
            get => _dataY;
            set
            {
                if (Equals(_dataY, value)) return;
                _dataY = value;
                OnPropertyChanged(nameof(Y));
                OnPropertyChanged("Item");
                OnPropertyChanged(nameof(DataY));
            }
        }

        private float[] _dataXCache;
        private byte[] _dataXCacheDataBytes;
        [NotMapped]
        public IReadOnlyList<float> X
        {
            get
            {
                if (DataX == null) return null;
                lock (_dataXCacheLock)
                {
                    // This is a reference comparison, so it re-reads only when DataX was replaced,
                    // not when its bytes were edited in place.
                    if (DataX != _dataXCacheDataBytes)
                    {
                        _dataXCacheDataBytes = DataX;
                        using (var s = new MemoryStream(_dataXCacheDataBytes))
                        {
                            var formatter = new BinaryFormatter { Binder = new PrimitiveArrayBinder() };
                            _dataXCache = (float[])formatter.Deserialize(s);
                        }
                    }
                    // Bounds are recomputed on every read so they follow DataX even when DataX was
                    // assigned directly rather than through the X setter.
                    GetBounds(_dataXCache);
                    return _dataXCache;
                }
            }
            protected set
            {
                // The getter casts the stored object back to float[], so the value given here
                // needs to be a float[] at runtime; the constructors always pass one.
                if (Equals(X, value)) return;
                byte[] data;
                using (var s = new MemoryStream())
                {
                    var formatter = new BinaryFormatter();
                    formatter.Serialize(s, value);
                    data = s.ToArray();
                }
                // The cache is filled before DataX is assigned so the DataX notification sees
                // matching bytes, and the next read skips deserialisation.
                lock (_dataXCacheLock)
                {
                    _dataXCacheDataBytes = data;
                    _dataXCache = value.ToArray();
                    GetBounds(_dataXCache);
                }
                DataX = data;
                OnPropertyChanged("Item");
                OnPropertyChanged(nameof(Length));
                OnPropertyChanged(nameof(X));
            }
        }

        private double[] _dataYCache;
        private byte[] _dataYCacheDataBytes;
        [NotMapped]
        public IReadOnlyList<double> Y
        {
            get
            {
                if (DataY == null)
                    return null;
                lock (_dataYCacheLock)
                {
                    if (DataY != _dataYCacheDataBytes)
                    {
                        _dataYCacheDataBytes = DataY;
                        using (var s = new MemoryStream(_dataYCacheDataBytes))
                        {
                            var formatter = new BinaryFormatter { Binder = new PrimitiveArrayBinder() };
                            var yData = formatter.Deserialize(s);
                            _dataYCache = yData as double[];
                            // Older data may hold long[] or int[]; both are converted, so {3, 5}
                            // becomes {3.0, 5.0}. Any other array type fails the int[] cast.
                            if (_dataYCache == null)
                            {
                                var yCountData = yData as long[];
                                if (yCountData == null)
                                    _dataYCache = Array.ConvertAll((int[])yData, x => (double)x);
                                else
                                    _dataYCache = Array.ConvertAll(yCountData, x => (double)x);
                            }
                        }
                    }
                    return _dataYCache;
                }
            }
            protected set
            {
                if (Equals(Y, value))
                    return;
                SetYData(value);
                OnPropertyChanged("Item");
                OnPropertyChanged(nameof(Y));
            }
        }

        /// <summary>
        /// The cache becomes a fresh copy of value, so an array taken from Y before this call is no
        /// longer the live cache afterwards.
        /// </summary>
        private void SetYData(IReadOnlyList<double> value)
        {
            byte[] data;
            using (var s = new MemoryStream())
            {
                var formatter = new BinaryFormatter();
                formatter.Serialize(s, value);
                data = s.ToArray();
            }
            lock (_dataYCacheLock)
            {
                _dataYCacheDataBytes = data;
                _dataYCache = value.ToArray();
            }
            DataY = data;
        }

        [NotMapped]
        public int Length => X.Count;
        /// <summary>
        /// Set by GetBounds: the first edge, and one bin width past the last edge.
        /// </summary>
        protected double _minValue;
        protected double _maxValue;

        private byte[] _dataX;
        private byte[] _dataY;

        /// <summary>
        /// Batch updates that are currently running.
        /// The frequency data is synchronised when none remain.
        /// </summary>
        private readonly HashSet<IDisposable> _batchUpdates = new HashSet<IDisposable>();

        public static Histogram CreateHistogram(int numBins, double minValue, double maxValue) => CreateHistogram(null, numBins, minValue, maxValue);

        /// <summary>
        /// Example: 4 bins from 0 to 8 give edges 0, 2, 4 and 6, and GetBounds derives the upper
        /// bound 8. Null data leaves every bin at zero; other data is added under its own batch
        /// lock in AddAll.
        /// </summary>
        public static Histogram CreateHistogram(IEnumerable<float> data, int numBins, double minValue, double maxValue)
        {
            var xData = Enumerable.Range(0, numBins).Select(idx => (float)((double)idx / numBins * (maxValue - minValue) + minValue)).ToArray();
            var histogram = new Histogram(xData);
            histogram.AddAll(data);
            return histogram;
        }

        /// <summary>
        /// Builds 256 bins with edges 0..255 and puts frequency counts into bin 255. A frequency of
        /// 0 returns an empty histogram.
        /// </summary>
        public static Histogram CreateAllWhiteBse(int frequency = 1)
        {
            var w = CreateHistogram(256, 0, 256);
            using (w.LockForBatchUpdates())
            {
                foreach (var _ in Enumerable.Range(0, frequency))
                    w.AddOne(255);
            }

            return w;
        }

        public void AddAll(IEnumerable<float> data)
        {
            if (data == null) return;
            using (LockForBatchUpdates())
            {
                data.ForEach(AddOne);
            }
        }

        /// <summary>
        /// A zero increment is skipped. A NaN increment becomes 0, so it adds nothing, and a bin
        /// that already holds NaN gets 0 added and keeps its value.
        /// </summary>
        public static void Add(ref double valueInBin, double value)
        {
            // We do this because NaN is sticky/quickly spreads through the system
            if (value == 0) return; // handles -0.0 and 0.0
            if (double.IsNaN(valueInBin) || double.IsNaN(value))
                value = 0;
            InterlockedExtensions.Add(ref valueInBin, value);
        }

        /// <summary>
        /// Both histograms need the same bounds and bin count. Each source bin is scaled before it
        /// is added: a source value of 10 with proportion 0.5 adds 5.
        /// </summary>
        public void AddFrom(Histogram histogram, double proportion)
        {
            if (!IsLockedForBatchUpdates)
                throw new NotSupportedException("You cannot call Add without locking the histogram first");
            Trace.Assert(histogram._minValue == _minValue);
            Trace.Assert(histogram._maxValue == _maxValue);
            Trace.Assert(histogram.Y.Count == Y.Count);
            var yData = Y as double [];
            for (int i = 0; i < yData.Length; i++)
                Add(ref yData[i], histogram.Y[i] * proportion);
        }

        public void AddFrom(Histogram8Bit histogram, double proportion)
        {
            if (!IsLockedForBatchUpdates)
                throw new NotSupportedException("You cannot call Add without locking the histogram first");
            // Only a 256-bin histogram with lower edges 0 to 255 passes these asserts; GetBounds
            // sets the upper bound one bin-width above the last lower edge, giving 256.
            Trace.Assert(0 == _minValue);
            Trace.Assert(256 == _maxValue);
            Trace.Assert(256 == Y.Count);
            var yData = Y as double [];
            // Reads one Data entry per bin, so the source is indexed from 0 to 255.
            for (int i = 0; i < yData.Length; i++)
                Add(ref yData[i], histogram.Data[i] * proportion);
        }

        /// <summary>
        /// Edges {0, 2, 4, 6} give bounds 0 and 8. A single edge {5}, or equal first and last
        /// edges, gives bounds 5 and 6, because a zero width would divide by zero in
        /// GetUnboundedBin.
        /// </summary>
        private void GetBounds(float[] x)
        {
            _minValue = x[0];
            _maxValue = x[x.Length - 1];
            if (_maxValue == _minValue)
            {
                _maxValue = _minValue + 1;
                return;
            }
            _maxValue += x[1] - x[0];
        }

        /// <summary>
        /// The sum of counts in and above the threshold. Counts below the threshold ignored.
        /// </summary>
        public double CumulativeAtOrAbove(float threshold)
        {
            // A threshold below the first edge clamps to bin 0, so the total of every bin is
            // returned.
            var thresholdBin = GetBin(threshold);
            return Y.Skip(thresholdBin).Sum();
        }

        public Histogram CreateEmptyCopy()
        {
            // Rebuilds edges from the bin count and bounds. Because the upper bound is one bin
            // past the last edge, edges 0, 2, 4, 6 with bounds 0 and 8 come back unchanged.
            return CreateHistogram(X.Count, _minValue, _maxValue);
        }

        public bool IsEmpty()
        {
            // A NaN bin is not equal to 0, so it makes the histogram count as non-empty.
            return Y.All(y => y == 0);
        }

        /// <summary>
        /// Only min is clamped. Over 256 bins, min 10 and max 20 sum bins 10 to 19; if max gives a
        /// lower bin than min, the count is negative and Take returns nothing.
        /// </summary>
        public double CumulativeBetween(float min, float max)
        {
            var minBin = GetBin(min);
            var range = GetUnboundedBin(max) - minBin;
            return Y.Skip(minBin).Take(range).Sum();
        }

        /// <summary>
        /// Both ends are clamped. Over 256 bins, min 10 and max 20 sum bins 0 to 9 and 20 to 255.
        /// </summary>
        public double CumulativeExcludingRange(float min, float max)
        {
            var lowBin = GetBin(min);
            var highBin = GetBin(max);
            return Y.Where((x, i) => (i < lowBin) || (i >= highBin)).Sum();
        }

        /// <summary>
        /// Returns the lower edge of the highest bin holding a positive value, or -1 when none
        /// does.
        /// </summary>
        [Obsolete]
        public double HighestPresent()
        {
            for (var i = X.Count - 1; i >= 0; i--)
            {
                if (Y[i] > 0)
                    return X[i];
            }
            return -1;
        }

        /// <summary>
        /// Rejects any type the formatter asks it to resolve by throwing a SerializationException,
        /// so reading the histogram data needs no type binding.
        /// </summary>
        private sealed class PrimitiveArrayBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                throw new SerializationException($"Unexpected type {typeName} in histogram data");
            }
        }

        /// <summary>
        /// A token that marks one open batch. A token that is never disposed keeps the histogram
        /// locked until its finalizer removes it.
        /// </summary>
        private sealed class HistogramLockCount : IDisposable
        {
            private readonly HashSet<IDisposable> _batchUpdates;
            private bool _disposed;
            private readonly Histogram _histogram;

            public HistogramLockCount(HashSet<IDisposable> batchUpdates, Histogram histogram)
            {
                _batchUpdates = batchUpdates;
                _histogram = histogram;
                lock (_batchUpdates)
                {
                    _batchUpdates.Add(this);
                }
            }

            ~HistogramLockCount()
            {
                Dispose(false);
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            private void Dispose(bool disposing)
            {
                if (_disposed) return;
                lock (_batchUpdates)
                {
                    _batchUpdates.Remove(this);
                    // Serialising while the set lock is still held keeps a new batch from starting
                    // part way through the sync.
                    if (!_batchUpdates.Any())
                        _histogram.SynchroniseFrequencyCache();
                }

                _disposed = true;
            }
        }
    }
}
