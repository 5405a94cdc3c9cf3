/*
 * Maps one row of the CompositionalRangeAssay table: a percentage for one atomic number within one
 * compositional range of a tile set. The full constructor fills every column and generates its own
 * key. The empty constructor leaves every property at its default, so the mapping layer can fill
 * them through the private setters.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Rendario.Applications.WelterenMineral.Utils.Databases;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    [Table("CompositionalRangeAssay")]
    public class CompositionalRangeAssay
    {
        #region Constructors
        public CompositionalRangeAssay(CompositionalRange compositionalRange, Guid tileSetId, int atomicNumber, double percentage)
        {
            Id = DatabaseGuidFactory.NextSequentialGuid();
            TileSet_Id = tileSetId;
            // Only the range's Id is stored, not the CompositionalRange object, so a null range
            // throws here.
            CompositionalRangeId = compositionalRange.Id;
            AtomicNumber = atomicNumber;
            Percentage = percentage;
        }

        public CompositionalRangeAssay()
        {

        }
        #endregion
        #region Public Properties

        [Key]
        public virtual Guid Id { get; private set; }

        public virtual Guid TileSet_Id { get; private set; }

        public virtual Guid CompositionalRangeId { get; private set; }

        public virtual int AtomicNumber { get; private set; }

        public virtual double Percentage { get; private set; }

        #endregion
    }
}
