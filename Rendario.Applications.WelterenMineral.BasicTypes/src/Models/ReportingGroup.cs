/*
 * Groups compositional ranges for reporting under a display name and a colour, within one
 * SecondaryList. Each member range is recorded as a ReportingGroupEntry row keyed by this group's
 * id and the range's id. The two factories differ only in where the id comes from: a
 * caller-supplied id for automated creation, or a new sequential database guid for manual
 * creation.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Drawing;
using System.Linq;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Utils.Databases;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    [Table("ReportingGroup")]
    public class ReportingGroup
    {
        [Obsolete]
        public ReportingGroup(){}

        public static ReportingGroup CreateFromAutomatedProcess(Guid id, string displayName, Color color, List<CompositionalRange> ranges, SecondaryList secondaryList)
        {
            return new ReportingGroup(id, displayName, color, ranges, secondaryList);
        }

        public static ReportingGroup CreateFromManualProcess(string displayName, Color color, List<CompositionalRange> ranges, SecondaryList secondaryList)
        {
            return new ReportingGroup(DatabaseGuidFactory.NextSequentialGuid(), displayName, color, ranges, secondaryList);
        }

        private ReportingGroup(Guid guidId, string displayName, Color color, List<CompositionalRange> ranges, SecondaryList secondaryList)
        {
            // Id must be set before the entries are built, because each entry copies it as its
            // group key.
            Id = guidId;
            Colour = color;
            DisplayName = displayName;
            // Only the foreign key is copied, so secondaryList must not be null; the SecondaryList
            // navigation is left unset here.
            ReportingSecondaryListId = secondaryList.Id;
            // ranges must not be null. Each range yields one entry, so a range listed twice
            // produces two entries with the same key pair.
            ReportingGroupEntries = ranges.Select(re => new ReportingGroupEntry(Id, re)).ToList();
        }

        [Obsolete]
        public ReportingGroup(Guid id, Guid reportingSecondaryListId, SecondaryList secondaryList, string displayName, string colourStore, List<CompositionalRange> ranges)
        {
            Id = id;
            ReportingSecondaryListId = reportingSecondaryListId;
            SecondaryList = secondaryList;
            DisplayName = displayName;
            ColourStore = colourStore;
            ReportingGroupEntries = ranges.Select(re => new ReportingGroupEntry(Id, re)).ToList();
        }

        [Key]
        public virtual Guid Id { get; protected set; }

        public virtual Guid ReportingSecondaryListId { get; protected set; }

        [ForeignKey("ReportingSecondaryListId")]
        public virtual SecondaryList SecondaryList { get; protected set; }

        public virtual string DisplayName { get; protected set; }

        [Column("Colour")]
        protected virtual string ColourStore { get; set; }

        [NotMapped]
        public Color Colour
        {
            get => ColourStore.FromHexString();
            set => ColourStore = value.ToHexString();
        }

        public virtual List<ReportingGroupEntry> ReportingGroupEntries { get; protected set; }
    }
}
