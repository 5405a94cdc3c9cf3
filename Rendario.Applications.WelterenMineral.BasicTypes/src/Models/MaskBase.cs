/*
 * Keeps a three-dimensional byte mask in two forms under one lock: a flat byte array for the Mask
 * column, and a [row, column, channel] array for code. Setting Mask writes both forms, while
 * reading rebuilds the array from the column once and then caches it.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Drawing;
using Rendario.Applications.WelterenMineral.Utils;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    public abstract class MaskBase
    {
        private readonly object _lockObject = new object();
        private byte[,,] _maskData;

        #region PersistenceOnly

        [Column(nameof(Mask))]
        protected virtual byte[] _rawMaskData { get; set; }

        /// <summary>
        /// Returns the stored bytes only once the array form is present, after a set or at least
        /// one read; before that it returns null even if bytes were loaded.
        /// </summary>
        [System.Obsolete]
        public byte[] GetRawMaskDataForBulkInsertAndYouShouldNotUseThisElsewhereWithoutCarefullyThinkingAboutItNumNuts() {
            lock (_lockObject) {
                return _maskData != null ? _rawMaskData : null;
            }
        }

        #endregion

        /// <summary>
        /// Yields the mask-relative coordinates of every non-zero pixel in channel 0, with rows in
        /// the outer loop and columns in the inner loop, and X taken as the column. For example, a
        /// non-zero mask[2, 5, 0] yields (5, 2).
        /// </summary>
        [NotMapped]
        public IEnumerable<Point> InsideMask {
            get {
                var mask = Mask;
                for (var i = 0; i < mask.GetLength(0); i++) {
                    for (var j = 0; j < mask.GetLength(1); j++)
                        if (mask[i, j, 0] != 0) {
                            yield return new Point(j, i);
                        }
                }
            }
        }

        [NotMapped]
        public byte[,,] Mask {
            get {
                // The field is checked again inside the lock so that threads racing on the first
                // read deserialise the bytes only once.
                if (_maskData == null) {
                    lock (_lockObject) {
                        _maskData = _maskData ?? _rawMaskData?.DeserialseToMultiDimensionalArray() ?? null;
                    }
                }

                return _maskData;
            }
            protected set {
                lock (_lockObject) {
                    _maskData = value;
                    _rawMaskData = value.SerialiseToByteArray();
                }
            }
        }
    }
}
