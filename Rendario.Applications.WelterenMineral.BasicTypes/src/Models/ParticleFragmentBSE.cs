/*
 * Holds a fragment's BSE image on the ParticleFragments table, keyed by the fragment's Id. Like
 * MaskBase, it keeps a flat byte array for the column and a lazily rebuilt [row, column, channel]
 * array under one lock, and setting BSE writes both forms.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Rendario.Applications.WelterenMineral.Utils;


namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    [Table("ParticleFragments")]
    public class ParticleFragmentBSE
    {
        private readonly object _lockObject = new object();
        private byte[,,] _bseData;

        public ParticleFragmentBSE(Guid particleFragmentId, byte[,,] bse) : this() {
            ParticleFragmentId = particleFragmentId;
            BSE = bse;
        }
                
        public ParticleFragmentBSE() { }

        /* Required for EF */
        [Key]
        public virtual Guid ParticleFragmentId { get; protected set; }

        #region Persistence Only 

        [Column(nameof(BSE))]
        protected virtual byte[] _rawBSEData {get;set;}

        /// <summary>
        /// Returns the stored bytes only after the array form exists, either because it was set or
        /// because it was read once; otherwise returns null.
        /// </summary>
        [System.Obsolete]
        public byte[] GetRawBseDataForBulkInsertAndYouShouldNotUseThisElsewhereWithoutCarefullyThinkingAboutItNumNuts() {
            lock (_lockObject) {
                return _bseData != null ? _rawBSEData : null;
            }
        }
        #endregion

        [NotMapped]
        public byte[,,] BSE {
            get {
                if(_bseData == null) {
                    lock (_lockObject) {
                        // The field is re-checked under the lock so that concurrent first reads
                        // deserialise the bytes only once.
                        _bseData = _bseData ??  _rawBSEData.DeserialseToMultiDimensionalArray();
                    }
                }
                return _bseData;
            }
            protected set {
                lock (_lockObject) {
                    _bseData = value;
                    _rawBSEData = value.SerialiseToByteArray();
                }
            }
        }
    }
}
