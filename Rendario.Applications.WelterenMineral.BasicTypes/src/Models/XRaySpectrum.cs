/*
 * Abstract x-ray spectrum model whose channel counts are persisted compressed in ChannelDataBytes
 * and decoded on demand into a cached long array. Setting ChannelCounts zips the values and primes
 * the cache with that same byte array, so the next read skips decoding. When an ORM sets
 * ChannelDataBytes directly, the first read of ChannelCounts decodes it, trying 32-bit counts and
 * then 64-bit counts. TotalCounts is cached beside the array under the same lock. Every setter
 * raises change notifications for itself and for dependents such as MaximumEnergyBinKeV, and the
 * energy settings feed the zero-peak photon rate.
 */
namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;
    using Utils;


    /// <summary>
    /// Represents a collection of x-rays
    /// that describe the intensity of a
    /// amount of x-rays at specific energy
    /// levels (channels).
    /// 
    /// A <seealso cref="XRaySpectrum"/> can be - but
    /// isn't required to be - part of one or
    /// many <seealso cref="MeasuredPoint" />.
    /// </summary>
    public abstract class XRaySpectrum : DataModelValidationBase, ISpectrum
    {
        private SystemConfiguration _systemConfig;
        private double _energyPerChannelKeV;
        private int _zeroPeakChannelOffset;
        private double? _zeroPeakEnergyOffsetKeV;
        [NotMapped]
        private long _totalCounts = long.MinValue; // lazily defined only when getter invoked.
        /// <summary>
        /// Guards the cache pair below, so the decoded array and the byte array it came from are
        /// always replaced together.
        /// </summary>
        private readonly object _channelCountsCacheLock = new object();
        private long[] _channelCountsCache;
        /// <summary>
        /// The byte array the cache was built from; it is compared by reference with
        /// ChannelDataBytes to detect a stale cache.
        /// </summary>
        private byte[] _channelCountsCacheDataBytes = null;
        private byte[] _channelDataBytes;
        private double? _mnFWHMKv;
        private double? _realTime;
        private double? _liveTime;





        /// <summary>
        /// Derives the zero-peak energy offset as minus keV per channel times the channel offset;
        /// for example, 0.01 keV per channel and an offset of 20 give -0.2 keV. EnergyPerChannelKeV
        /// must be assigned before this line reads it.
        /// </summary>
        private XRaySpectrum(SystemConfiguration systemConfig, double energyPerChannelKeV, int zeroPeakChannelOffset)
        {
            this.SystemConfig = systemConfig;
            this.EnergyPerChannelKeV = energyPerChannelKeV;
            this.ZeroPeakChannelOffset = zeroPeakChannelOffset;
            this.ZeroPeakEnergyOffsetKeV = -this.EnergyPerChannelKeV * this.ZeroPeakChannelOffset;
        }


        /// <summary>
        /// Primarily for unit test. Creates a spectrum
        /// that wraps the given channel counts.
        /// </summary>
        protected XRaySpectrum(SystemConfiguration systemConfig, double energyPerChannelKeV, int zeroPeakChannelOffset, IReadOnlyList<long> channelCounts)
            : this(systemConfig, energyPerChannelKeV, zeroPeakChannelOffset)
        {
            // Goes through the ChannelCounts setter, which compresses the counts into
            // ChannelDataBytes and primes the cache.
            this.ChannelCounts = channelCounts;
        }


        protected XRaySpectrum(SystemConfiguration systemConfig, double energyPerChannelKeV, int zeroPeakChannelOffset, byte[] channelCountsCompressedBytes)
            : this(systemConfig, energyPerChannelKeV, zeroPeakChannelOffset)
        {
            // Stores only the compressed bytes; decoding waits until ChannelCounts is first read.
            this.ChannelDataBytes = channelCountsCompressedBytes;
        }

        /// <summary>
        /// default ctor to appease ORMs.
        /// </summary>
        protected XRaySpectrum() {
            // Gives ORM-created instances a non-null placeholder configuration, so BeamKeV does
            // not dereference null before the real configuration is loaded.
            this.SystemConfig = new SystemConfiguration(string.Empty, string.Empty, double.NaN);
        }


        [Required]
        public virtual SystemConfiguration SystemConfig
        {
            get { return this._systemConfig; }
            set
            {
                // object.Equals handles null on either side; assigning an equal value raises no
                // notifications.
                if (object.Equals(this._systemConfig, value))
                {
                    return;
                }

                this._systemConfig = value;

                // BeamKeV reads through SystemConfig, so its change is announced together with the
                // configuration's.
                this.RaisePropertyChanged(nameof(BeamKeV));
                this.RaisePropertyChanged(nameof(SystemConfig));
            }
        }

        

        /// <summary>
        /// shortcut to access <see cref="SystemConfig" />'s
        /// <see cref="SystemConfiguration.BeamVoltageKeV" />.
        /// As of now - that's the only way to set it.
        /// </summary>
        [NotMapped]
        public double BeamKeV { get { return this.SystemConfig.BeamVoltageKeV; } }

        [NotMapped]
        public double MaximumEnergyBinKeV
        {
            get
            {
                // Counts the channels past the zero-peak offset and multiplies by keV per channel;
                // for example, 2048 channels, an offset of 48 and 0.01 keV give 20 keV. With no
                // channel data, ChannelCounts is null and reading Count throws.
                return (this.ChannelCounts.Count - this.ZeroPeakChannelOffset) * this.EnergyPerChannelKeV;
            }
        }

        [Required]
        public virtual double EnergyPerChannelKeV
        {
            get { return this._energyPerChannelKeV; }
            protected set
            {
                // Exact double comparison: any different value, however close, updates the field
                // and also notifies MaximumEnergyBinKeV, which depends on it.
                if (_energyPerChannelKeV == value)
                {
                    return;
                }

                _energyPerChannelKeV = value;

                this.RaisePropertyChanged(nameof(MaximumEnergyBinKeV));
                this.RaisePropertyChanged(nameof(EnergyPerChannelKeV));
            }
        }

        public virtual int ZeroPeakChannelOffset
        {
            get { return this._zeroPeakChannelOffset; }
            protected set
            {
                if (_zeroPeakChannelOffset == value)
                {
                    return;
                }

                // Changing the offset moves the top energy bin, so MaximumEnergyBinKeV is notified
                // too; ZeroPeakEnergyOffsetKeV is not recomputed here, because only the
                // constructor derives it.
                _zeroPeakChannelOffset = value;

                this.RaisePropertyChanged(nameof(MaximumEnergyBinKeV));
                this.RaisePropertyChanged(nameof(ZeroPeakChannelOffset));
            }
        }


        /// <summary>
        /// the offset of the "zero" peak bin that is cutt-off by the 
        /// instrument's software. Used when converting the spectrum
        /// into spectra that represent known x-ray values.
        /// </summary>
        [Required]
        public virtual double? ZeroPeakEnergyOffsetKeV
        {
            get { return this._zeroPeakEnergyOffsetKeV; }
            set
            {
                // Lifted comparison: two nulls count as equal, and null against a number counts as
                // different.
                if (_zeroPeakEnergyOffsetKeV == value)
                {
                    return;
                }

                _zeroPeakEnergyOffsetKeV = value;

                this.RaisePropertyChanged(nameof(this.ZeroPeakEnergyOffsetKeV));
            }
        }





        [NotMapped]
        public long TotalCounts
        {
            get
            {
                // The cast holds because ChannelCounts returns the long[] cache field; when that
                // read decodes fresh bytes it already sets the total, and the line below computes
                // the same sum again.
                if (this._totalCounts == long.MinValue)
                {
                    var channelCounts = (long[])this.ChannelCounts;
                    this._totalCounts = channelCounts.FastSum();
                }

                return this._totalCounts;
            }
        }

        [NotMapped]
        public IReadOnlyList<long> ChannelCounts
        {
            get
            {
                // Reads the persisted bytes once into a local, so the null check, the staleness
                // check and the decoding all see the same array.
                var data = this.ChannelDataBytes;
                if (data == null)
                {
                    return null;
                }

                lock (this._channelCountsCacheLock)
                {
                    // This is a reference comparison, not a content comparison: any new byte array
                    // assigned to ChannelDataBytes, even one with identical contents, triggers a
                    // fresh decode.
                    if (data != this._channelCountsCacheDataBytes) // if the cache is stale.
                    {
                        this._channelCountsCacheDataBytes = data;

                        // Tries the bytes as 32-bit counts first and widens them to long; if that
                        // fails, TryDecompressAs returns null and the 64-bit attempt follows.
                        var int32ChannelData = TryDecompressAs<int>(this._channelCountsCacheDataBytes);
                        if (int32ChannelData != null)
                        {
                            this._channelCountsCache = int32ChannelData.ToLongArray();
                        }
                        else
                        {
                            // maybe the data is 64-bit
                            this._channelCountsCache = TryDecompressAs<long>(this._channelCountsCacheDataBytes);
                        }


                        // Refreshes the total while still holding the lock, so TotalCounts matches
                        // the array just decoded.
                        this._totalCounts = this._channelCountsCache.FastSum();
                    }

                    return this._channelCountsCache;
                }
            }
            private set
            {
                // Reading the getter here decodes current data if the cache is stale; Equals on
                // arrays is reference equality, so a new list holding the same numbers is still
                // stored.
                if (object.Equals(ChannelCounts, value))
                {
                    return;
                }

                // Null is stored as an empty array, so clearing the counts still leaves non-null
                // bytes, and the getter then returns an empty list rather than null.
                value = value ?? new long[] { };


                var zippedBytes = value.Zip();
                lock (this._channelCountsCacheLock)
                {
                    // The cache is primed with the same byte array reference that goes into
                    // ChannelDataBytes below, so the getter sees the cache as current and skips
                    // decoding.
                    this._channelCountsCacheDataBytes = zippedBytes;
                    this._channelCountsCache = value.ToArrayIfNotAlready();


                    this._totalCounts = this._channelCountsCache.FastSum();
                }

                // Assigned outside the lock; this setter raises its own notifications for
                // ChannelCounts, MaximumEnergyBinKeV and TotalCounts, so the three below repeat
                // them.
                this.ChannelDataBytes = zippedBytes;

                this.RaisePropertyChanged(nameof(this.MaximumEnergyBinKeV));
                this.RaisePropertyChanged(nameof(this.TotalCounts));
                this.RaisePropertyChanged(nameof(ChannelCounts));
            }
        }



        /// <summary>
        /// Returns null instead of throwing when the bytes do not decompress as a list of T, which
        /// lets the caller try another element width.
        /// </summary>
        private static T[] TryDecompressAs<T>(byte[] channelCountsCacheDataBytes)
        {
            T[] intChannelCounts = null;
            try
            {
                intChannelCounts = channelCountsCacheDataBytes.Unzip<IReadOnlyList<T>>().ToArrayIfNotAlready();
            }
            catch (Exception)
            {
            }

            return intChannelCounts;
        }







        public virtual double? MnFWHMKv {
            get { return this._mnFWHMKv; }
            set {
                if (this._mnFWHMKv == value) {
                    return;
                }

                this._mnFWHMKv = value;

                this.RaisePropertyChanged(nameof(MnFWHMKv));
            }
        }




        [Column(nameof(ChannelCounts))]
        protected virtual byte[] ChannelDataBytes
        {
            get { return this._channelDataBytes; }
            set
            {
                // Arrays compare by reference, so only assigning the same array instance is a
                // no-op.
                if (object.Equals(this._channelDataBytes, value))
                {
                    return;
                }

                this._channelDataBytes = value;

                // Announces the dependent decoded views; the decoded cache itself is refreshed
                // lazily on the next ChannelCounts read.
                this.RaisePropertyChanged(nameof(ChannelCounts));
                this.RaisePropertyChanged(nameof(MaximumEnergyBinKeV));
                this.RaisePropertyChanged(nameof(this.TotalCounts));
                this.RaisePropertyChanged(nameof(ChannelDataBytes));
            }
        }

        /// <summary>
        /// RealTime and LiveTime notify only themselves, while ZeroPeakPhotonCountPerSecond reads
        /// LiveTime fresh on every call.
        /// </summary>
        public virtual double? RealTime
        {
            get { return this._realTime; }
            set
            {
                if (this._realTime == value)
                {
                    return;
                }

                this._realTime = value;

                this.RaisePropertyChanged(nameof(RealTime));
            }
        }

        public virtual double? LiveTime
        {
            get { return this._liveTime; }
            set
            {
                if (this._liveTime == value)
                {
                    return;
                }

                this._liveTime = value;

                this.RaisePropertyChanged(nameof(LiveTime));
            }
        }


        /// <summary>
        /// Half width of the window around the zero peak whose counts make up the zero peak.
        /// </summary>
        private const double ZeroPeakHalfWidthKeV = 0.1;

        /// <summary>
        /// Counts in the zero peak per second of live time; 0 without a live time.
        /// </summary>
        public double ZeroPeakPhotonCountPerSecond()
        {
            // Written as a negated comparison so that a null, zero, negative or NaN live time
            // returns 0 instead of dividing.
            if (!(this.LiveTime > 0))
            {
                return 0.0;
            }

            var counts = this.ChannelCounts;
            long zeroPeakCounts = 0;
            // Sums every channel whose distance from the zero-peak channel, converted to keV, is
            // within 0.1 keV; with 0.03 keV per channel and an offset of 20, that covers channels
            // 17 to 23. With no channel data, counts is null and reading Count throws.
            for (var channel = 0; channel < counts.Count; channel++)
            {
                if (System.Math.Abs(channel - this.ZeroPeakChannelOffset) * this.EnergyPerChannelKeV <= ZeroPeakHalfWidthKeV)
                {
                    zeroPeakCounts += counts[channel];
                }
            }

            // The summed count is divided by live time, for example 500 counts over a live time of
            // 2.0 give 250.
            return zeroPeakCounts / this.LiveTime.Value;
        }

        public ISpectrumForClassification<long> SpectrumForClassification
        {
            // Builds a new wrapper on every read, so callers that need a single instance should
            // keep the reference.
            get { return new SpectrumForClassification(this); }
        }
    }
}
