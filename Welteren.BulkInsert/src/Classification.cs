using System;

namespace Welteren.BulkInsert
{
    /// <summary>
    /// A Classification represents segmentations and classifications for one or more particles, and can be thought 
    /// of as a run. The results of multiple Classifications can be compared and correlated.
    /// </summary>
    public class Classification
    {
        /// <summary>
        /// A unique identifier, used as a key in the sample array. 
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// A unique identifier of the sample that this classification belongs to.
        /// </summary>
        public Guid SampleId { get; set; }

        /// <summary>
        /// A user-defined name, used for display. This should be readable, i.e. not GUIDs.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The date this Classification was created.
        /// </summary>
        public DateTime CreationDate { get; set; }

        /// <summary>
        /// Identifies which MineralList should be used for this classification
        /// </summary>
        public Guid MineralListId { get; set; }
    }
}
