/*
 * Names a list that owns reporting groups, identified by a Guid key.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    [Table("ReportingSecondaryList")]
    public class SecondaryList
    {
        [Obsolete]
        protected SecondaryList()
        {
            ReportingGroups = new List<ReportingGroup>();
        }

        /// <summary>
        /// Chaining to the protected constructor makes ReportingGroups start as an empty list
        /// rather than null.
        /// </summary>
        public SecondaryList(Guid id, string displayName) : this()
        {
            Id = id;
            DisplayName = displayName;
        }

        [Key]
        public virtual Guid Id { get; protected set; }
        public virtual string DisplayName { get; protected set; }
        public virtual List<ReportingGroup> ReportingGroups { get; protected set;}
    }
}
