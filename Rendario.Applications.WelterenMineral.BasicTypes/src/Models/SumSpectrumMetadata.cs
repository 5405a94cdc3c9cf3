/*
 * Maps one row holding a summed spectrum for one compositional range of a tile set, with its total
 * counts and density. The constructor stores the spectrum text as UTF-8 bytes. AsEmsSpectrum
 * decodes those bytes back to text and parses them with EmsSpectrum.LoadFromEMSStream on every
 * read. Density is the only value with a public way to change it after construction.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text;
using Rendario.Applications.WelterenMineral.Utils.Databases;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    [Table("SumSpectrumMetadata")]
    public class SumSpectrumMetadata
    {
        public SumSpectrumMetadata(Guid tileSetId, CompositionalRange compositionalRange, string spectrumData, long totalCounts, double density)
        {
            Id = DatabaseGuidFactory.NextSequentialGuid();
            CompositionalRangeId = compositionalRange.Id;
            TileSet_Id = tileSetId;
            // GetBytes throws on null, so spectrumData must be given.
            Spectrum = Encoding.UTF8.GetBytes(spectrumData);
            TotalCounts = totalCounts;
            Density = density;
        }
        
        /// <summary>
        /// Leaves Spectrum null, so reading AsEmsSpectrum before the mapping layer fills it throws
        /// in GetString.
        /// </summary>
        public SumSpectrumMetadata() { }

        [Key]
        public virtual Guid Id { get; protected set; }

        public virtual Guid CompositionalRangeId { get; protected set; }

        public virtual Guid TileSet_Id { get; protected set; }

        public virtual byte[] Spectrum { get; protected set; }

        public virtual long TotalCounts { get; protected set; }

        public virtual double Density { get; protected set; }

        /// <summary>
        /// The stored spectrum read back from its EMS text.
        /// </summary>
        [NotMapped]
        public EmsSpectrum AsEmsSpectrum => EmsSpectrum.LoadFromEMSStream(new System.IO.StringReader(Encoding.UTF8.GetString(Spectrum)), false);

        public void UpdateSumSpectrumDensity(double d)
        {
            Density = d;
        }
    }
}
