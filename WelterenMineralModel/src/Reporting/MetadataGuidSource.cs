namespace WelterenMineralModel.Reporting
{
    using System;
    using static Rendario.Applications.WelterenMineral.BasicTypes.Models.RecipeId;

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "Not useful requirement. Internal types.")]
    public class MetadataGuidSource : IIdSource
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MetadataGuidSource"/> class.
        /// </summary>
        /// <param name="guid">The GUID of the metadata.</param>
        public MetadataGuidSource(Guid guid)
        {
            // Set only here. The property has a private setter, so the GUID never changes after
            // construction.
            Guid = guid;
        }

        /// <summary>
        /// Gets the GUID.
        /// </summary>
        public Guid Guid { get; private set; }
    }
}
