using System.Collections.Generic;
using System.ComponentModel;

namespace Maps.Plugins.Interfaces.Services
{
    /// <summary>
    /// The layout service used to switch the layouts in perseus.
    /// </summary>
    public interface ILayoutService : INotifyPropertyChanged
    {
        /// <summary>
        /// Allow the layout service to switch to the specified layout.
        /// </summary>
        /// <param name="layout">Layout to which we switch.</param>
        void ProceedToLayout(ILayout layout);

        /// <summary>
        /// Allow the layout service to return from the specified layout.
        /// </summary>
        /// <param name="layout">Layout to allow layout service to switch from.</param>
        void ReturnFromLayout(ILayout layout);

        /// <summary>
        /// Allow the layout service to switch to the specified layout.
        /// </summary>
        /// <param name="layout">Layout to which we switch.</param>
        void SwitchToLayout(ILayout layout);

        /// <summary>
        /// Specifies whether "Open Project" command is permitted at the moment.
        /// </summary>
        bool CanChangeProject { get; }

        /// <summary>
        /// Add layout to the list of layouts permitting ChangeProject commands.
        /// </summary>
        /// <param name="layouts">List of layouts which will get permissions</param>
        void AddToPermittedLayouts(IList<ILayout> layouts);

        /// <summary>
        /// Remove layout to the list of layouts permitting ChangeProject commands.
        /// </summary>
        /// <param name="layouts">List of layouts which will lose permissions</param>
        void RemoveFromPermittedLayouts(IList<ILayout> layouts);

        /// <summary>
        /// Switch the layout service to the historic permitted layout from the list.
        /// </summary>
        void SwitchToHistoricPermittedLayout();

        /// <summary>
        /// Get the records of permitted layouts (i.e. the append-only list of layouts permitting "Open Project" command).
        /// </summary>
        IList<ILayout> PermittedLayouts { get; }

        /// <summary>
        /// Layout shown right now.
        /// </summary>
        ILayout ActualLayout { get; }

        /// <summary>
        /// Layout the host starts with.
        /// </summary>
        ILayout DefaultLayout { get; }

        /// <summary>
        /// Layout with the right panel.
        /// </summary>
        ILayout RightPanelLayout { get; }

        /// <summary>
        /// Layout for fine alignment.
        /// </summary>
        ILayout FineAlignmentLayout { get; }

        /// <summary>
        /// Based on the right panel layout
        /// </summary>
        ILayout ManualStitchAlignmentLayout { get; }

        /// <summary>
        /// Layout for live imaging.
        /// </summary>
        ILayout LiveImagingLayout { get; }

        /// <summary>
        /// Layout for viewing z-stacks.
        /// </summary>
        ILayout ZStackViewerLayout { get; }

        /// <summary>
        /// Layout for volume viewing.
        /// </summary>
        ILayout VolumeScopeLayout { get; }

        /// <summary>
        /// When true, the number of tiles in X and Y is locked.
        /// </summary>
        bool TilesXYLocked { get; set; }

        /// <summary>
        /// When true, the field width of a single tile is locked.
        /// </summary>
        bool TileHFWLocked { get; set; }

        /// <summary>
        /// When true, the total field width is locked.
        /// </summary>
        bool TotalHFWLocked { get; set; }
    }
}
