/*
 * Links one reporting group to one compositional range as a join row whose key is the pair of
 * their ids, with the group id first.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    [Table("ReportingGroupEntry")]
    public class ReportingGroupEntry
    {
        [Obsolete]
        protected ReportingGroupEntry() {}

        /// <summary>
        /// Only the two ids are copied, and compositionalRange must not be null; the ReportingGroup
        /// and CompositionalRange navigations stay unset until loaded.
        /// </summary>
        public ReportingGroupEntry(Guid reportingGroupId, CompositionalRange compositionalRange)
        {
            ReportingGroupId = reportingGroupId;
            SolidSolutionCompositionalRangeId = compositionalRange.Id;
        }

        [Column("ReportingGroupId", Order = 0), Key]
        public virtual Guid ReportingGroupId { get; protected set; }

        [ForeignKey("ReportingGroupId")]
        public virtual ReportingGroup ReportingGroup { get; protected set; }

        [Column("SolidSolutionCompositionalRangeId", Order = 1), Key]
        public virtual Guid SolidSolutionCompositionalRangeId { get; protected set; }

        [ForeignKey("SolidSolutionCompositionalRangeId")]
        public virtual CompositionalRange CompositionalRange { get; protected set; }
    }
}
