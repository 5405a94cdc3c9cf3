/*
 * Maps one row of the CompositionalRangeDeportment table: the percentage for one atomic number in
 * one compositional range of a tile set. No id is generated here. Tile set, atomic number and
 * range id together form the composite key, ordered 0 to 2 by the Column attributes.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    [Table("CompositionalRangeDeportment")]
    public class CompositionalRangeDeportment
    {
        #region Constructor
        public CompositionalRangeDeportment(Guid tileSetId, int atomicNumber, CompositionalRange compositionalRange, double percentage)
        {
            TileSet_Id = tileSetId;
            // Only the range's Id is read, so compositionalRange must not be null.
            CompositionalRangeId = compositionalRange.Id;
            AtomicNumber = atomicNumber;
            Percentage = percentage;
        }

        public CompositionalRangeDeportment() { }
        #endregion
        #region Public Properties

        /// <summary>
        /// Because these three properties are the key, two deportments with the same tile set,
        /// atomic number and range id identify the same row.
        /// </summary>
        [Key, Column(Order = 0)]
        public virtual Guid TileSet_Id { get; private set; }

        [Key, Column(Order = 1)]
        public virtual int AtomicNumber { get; private set; }

        [Key, Column(Order = 2)]
        public virtual Guid CompositionalRangeId { get; private set; }

        public virtual double Percentage { get; private set; }

        #endregion
    }
}
