/*
 * Holds the automation id strings for controls of the MapsUI views, among them settings, project
 * creation, import and opening, the layer tree, job controls, tile alignment, templates and the
 * simple dialog windows. Each value joins "MapsUI", the class name "MapsUIIdentifiers" and the
 * field's own name, so SettingsOkButton holds "MapsUIMapsUIIdentifiersSettingsOkButton". Most
 * values are finished ids. The three ending in "{0}" are composite format strings that callers
 * fill with a tile set or layer name through string.Format before use. All fields are const, so
 * their text is copied into each assembly compiled against them, and the headers group fields
 * without affecting any value.
 */
namespace Maps.AutomationIdentifiers.MapsUI
{
    /// <summary>
    /// A helper class that contains information about WPF automation ids in the Maps UI.
    /// </summary>
    public static class MapsUIIdentifiers
    {
        // ApplicationSettingsControl
        public const string ApplicationSettingsControl = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(ApplicationSettingsControl);
        /// <summary>
        /// ProjectDataDirectoryTextBox and the import control's ProjectDirectoryTextBox are
        /// different fields with different ids:
        /// "MapsUIMapsUIIdentifiersProjectDataDirectoryTextBox" and
        /// "MapsUIMapsUIIdentifiersProjectDirectoryTextBox".
        /// </summary>
        public const string ProjectDataDirectoryTextBox = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(ProjectDataDirectoryTextBox);
        public const string HistogramWhiteTailTextBox = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(HistogramWhiteTailTextBox);
        public const string HistogramBlackTailTextBox = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(HistogramBlackTailTextBox);

        //ImportProjectControl
        public const string ImportProjectControl = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(ImportProjectControl);
        /// <summary>
        /// ProjectNameTextBox is distinct from NewProjectNameTextBox and
        /// ProjectPropertiesNameTextBox further down, since each field name forms the end of its
        /// value.
        /// </summary>
        public const string ProjectDirectoryTextBox = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(ProjectDirectoryTextBox);
        public const string ProjectNameTextBox = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(ProjectNameTextBox);
        public const string ImportProjectButton = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(ImportProjectButton);
        public const string CancelImportButton = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(CancelImportButton);

        // JobControl
        public const string JobControl = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(JobControl);
        /// <summary>
        /// The JobControl field just above shares its name with JobControlIdentifiers.JobControl
        /// but not its value: "MapsUIMapsUIIdentifiersJobControl" against
        /// "MapsUIJobControlIdentifiersJobControl". The element has to be looked up with whichever
        /// of the two was actually assigned to it.
        /// </summary>
        public const string OpenJobControlButton = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(OpenJobControlButton);
        public const string RunJobButton = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(RunJobButton);
        public const string StopJobButton = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(StopJobButton);
        public const string JobProgressBar = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(JobProgressBar);
        public const string JobControlStatusLabel = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(JobControlStatusLabel);

        // ScanRotationControl
        public const string ScanRotationControl = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(ScanRotationControl);
        /// <summary>
        /// Angle1TextBox and Angle2TextBox differ only by their digit:
        /// "MapsUIMapsUIIdentifiersAngle1TextBox" and "MapsUIMapsUIIdentifiersAngle2TextBox".
        /// </summary>
        public const string Angle1TextBox = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(Angle1TextBox);
        public const string Angle2TextBox = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(Angle2TextBox);
        public const string LinkScanRotationCheckBox = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(LinkScanRotationCheckBox);

        // LayerControl
        public const string LayerControl = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(LayerControl);
        public const string AddLayerButton = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(AddLayerButton);
        public const string AddTileSetButton = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(AddTileSetButton);
        public const string TemplatesComboBox = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(TemplatesComboBox);
        public const string LayersTreeView = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(LayersTreeView);

        //LayerTreeViewItem
        public const string CopyGridMenuItem = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(CopyGridMenuItem);
        public const string ExportGridMenuItem = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(ExportGridMenuItem);
        public const string ExportToProjectMenuItem = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(ExportToProjectMenuItem);
        public const string SaveAsTemplateMenuItem = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(SaveAsTemplateMenuItem);
        public const string SaveAsTemplateAndDefaultMenuItem = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(SaveAsTemplateAndDefaultMenuItem);
        public const string TemplateStyle = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(TemplateStyle);
        public const string AlignmentSectionMenuItem = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(AlignmentSectionMenuItem);
        public const string AlignMenuItem = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(AlignMenuItem);
        public const string FineAlignMenuItem = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(FineAlignMenuItem);
        public const string LayerVisibilityCheckBox = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(LayerVisibilityCheckBox);
        public const string ResetAcquisitionMenuItem = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(ResetAcquisitionMenuItem);
        /// <summary>
        /// LayerTreeItem is a composite format string, not a finished id.
        /// string.Format(LayerTreeItem, "Grid A") returns "MapsUIMapsUIIdentifiersLayerTreeItemGrid
        /// A", with the name appended and no separator. Used as is, the value contains the literal
        /// text "{0}", and string.Format called with no argument throws FormatException because
        /// index 0 has nothing to fill it. Braces inside the name need no escaping, since only the
        /// format string is parsed.
        /// </summary>
        public const string LayerTreeItem = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(LayerTreeItem) + "{0}"; // replace {0} with tile set name

        /// <summary>
        /// Formatting with a tile set name works the same way: "Grid A" gives
        /// "MapsUIMapsUIIdentifiersLayerTreeTileSetShowMenuButtonGrid A". Two tile sets with the
        /// same name produce the same id, so the result tells items apart only as far as their
        /// names differ.
        /// </summary>
        public const string LayerTreeTileSetShowMenuButton = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(LayerTreeTileSetShowMenuButton) + "{0}"; // replace {0} with tile set name
        /// <summary>
        /// This one takes a layer name instead, e.g. "Layer 1" gives
        /// "MapsUIMapsUIIdentifiersLayerTreeLayerGroupShowMenuButtonLayer 1". Passing a tile set
        /// name here, or a layer name to the tile set form above, still formats without error but
        /// builds a different id.
        /// </summary>
        public const string LayerTreeLayerGroupShowMenuButton = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(LayerTreeLayerGroupShowMenuButton) + "{0}"; // replace {0} with layer name

        //DuplicateProjectControl
        public const string DuplicateProjectControl = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(DuplicateProjectControl);
        public const string AvailableSolutionsComboBox = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(AvailableSolutionsComboBox);

        // MessageBoxControl
        public const string MessageBoxControl = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(MessageBoxControl);
        public const string MessageBoxTextBlock = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(MessageBoxTextBlock);

        //NewProjectControl
        public const string NewProjectControl = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(NewProjectControl);
        public const string NewProjectNameTextBox = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(NewProjectNameTextBox);
        public const string NewProjectDescriptionTextBox = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(NewProjectDescriptionTextBox);
        public const string NewProjectPathTextBox = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(NewProjectPathTextBox);
        /// <summary>
        /// CreateNewProjectButton and the later CreateProjectPlusButton are separate ids,
        /// "MapsUIMapsUIIdentifiersCreateNewProjectButton" and
        /// "MapsUIMapsUIIdentifiersCreateProjectPlusButton".
        /// </summary>
        public const string CreateNewProjectButton = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(CreateNewProjectButton);
        public const string CancelNewProjectButton = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(CancelNewProjectButton);

        // SettingsViewControl
        public const string SettingsViewControl = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(SettingsViewControl);
        /// <summary>
        /// Several OK buttons in this class, such as SettingsOkButton, TileSetOkButton,
        /// ProjectPropertiesOkButton and DialogOkButton, each have their own id because their field
        /// names differ.
        /// </summary>
        public const string SettingsApplyButton = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(SettingsApplyButton);
        public const string SettingsOkButton = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(SettingsOkButton);
        public const string SettingsCancelButton = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(SettingsCancelButton);

        // TileAlignmentControl
        public const string TileAlignmentControl = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(TileAlignmentControl);
        public const string AlignmentPreviousButton = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(AlignmentPreviousButton);
        public const string AlignmentNextButton = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(AlignmentNextButton);
        public const string AlignmentConfirmAndStitchButton = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(AlignmentConfirmAndStitchButton);

        // CreateTileSetControl
        public const string CreateTileSetControl = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(CreateTileSetControl);
        public const string TemplateNameTextBox = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(TemplateNameTextBox);
        public const string TileSetNameTextBox = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(TileSetNameTextBox);
        public const string TileSetOkButton = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(TileSetOkButton);
        public const string TileSetCancelButton = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(TileSetCancelButton);

        // ProjectHistoryControl
        public const string ProjectHistoryControl = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(ProjectHistoryControl);
        public const string ThumbViewRadioButton = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(ThumbViewRadioButton);
        public const string ListViewRadioButton = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(ListViewRadioButton);
        public const string ProjectsListView = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(ProjectsListView);
        /// <summary>
        /// OpenProjectFolderMenuItem here and MapsIdentifiers.FileOpenProjectFolderMenuItem differ
        /// in both field name and prefix, so they never share an id.
        /// </summary>
        public const string OpenProjectFolderMenuItem = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(OpenProjectFolderMenuItem);
        public const string RemoveProjectMenuItem = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(RemoveProjectMenuItem);

        public const string ThumbViewProjectsListBox = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(ThumbViewProjectsListBox);
        public const string ProjectsCardControl = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(ProjectsCardControl);
        /// <summary>
        /// The CardControl part of these two field names separates them from
        /// OpenProjectFolderMenuItem and RemoveProjectMenuItem above, e.g.
        /// "MapsUIMapsUIIdentifiersOpenProjectFolderCardControlMenuItem".
        /// </summary>
        public const string OpenProjectFolderCardControlMenuItem = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(OpenProjectFolderCardControlMenuItem);
        public const string RemoveProjectCardControlMenuItem = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(RemoveProjectCardControlMenuItem);
        public const string ProjectLockedContentControl = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(ProjectLockedContentControl);
        public const string ProjectNotFoundContentControl = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(ProjectNotFoundContentControl);

        // ProjectPropertiesControl
        public const string CreateProjectPlusButton = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(CreateProjectPlusButton);
        public const string ProjectPropertiesControl = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(ProjectPropertiesControl);
        public const string ProjectPropertiesNameTextBox = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(ProjectPropertiesNameTextBox);
        public const string ProjectPropertiesPathActionBox = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(ProjectPropertiesPathActionBox);
        public const string ProjectPropertiesSpaceUsageTextBox = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(ProjectPropertiesSpaceUsageTextBox);
        public const string ProjectPropertiesTotalImagesTextBox = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(ProjectPropertiesTotalImagesTextBox);
        public const string ProjectPropertiesHolderComboBox = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(ProjectPropertiesHolderComboBox);
        public const string ProjectPropertiesDescriptionTextBox = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(ProjectPropertiesDescriptionTextBox);
        public const string ProjectPropertiesOkButton = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(ProjectPropertiesOkButton);
        public const string ProjectPropertiesApplyButton = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(ProjectPropertiesApplyButton);
        public const string ProjectPropertiesCancelButton = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(ProjectPropertiesCancelButton);

        // OpenProjectControl
        public const string OpenProjectControl = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(OpenProjectControl);
        /// <summary>
        /// The OpenProject prefix separates these buttons from similar ids.
        /// OpenProjectImportProjectButton, for example, holds
        /// "MapsUIMapsUIIdentifiersOpenProjectImportProjectButton", not the import control's
        /// "MapsUIMapsUIIdentifiersImportProjectButton".
        /// </summary>
        public const string OpenProjectNewProjectButton = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(OpenProjectNewProjectButton);
        public const string OpenProjectImportProjectButton = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(OpenProjectImportProjectButton);
        public const string OpenProjectSelectButton = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(OpenProjectSelectButton);
        public const string OpenProjectOpenButton = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(OpenProjectOpenButton);
        public const string OpenProjectOpenOfflineButton = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(OpenProjectOpenOfflineButton);
        public const string OpenProjectRefreshButton = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(OpenProjectRefreshButton);
        public const string OpenProjectCancelQuitButton = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(OpenProjectCancelQuitButton);
        public const string OpenProjectRemoveFromListButton = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(OpenProjectRemoveFromListButton);
        public const string OpenProjectDeleteProjectButton = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(OpenProjectDeleteProjectButton);

        // SimpleDialogWindow
        public const string DialogOkButton = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(DialogOkButton);
        public const string DialogCancelButton = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(DialogCancelButton);
        public const string DialogYesButton = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(DialogYesButton);
        public const string DialogNoButton = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(DialogNoButton);
        public const string DialogQueueJobButton = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(DialogQueueJobButton);
        public const string DialogDeleteButton = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(DialogDeleteButton);
        public const string DialogIgnoreButton = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(DialogIgnoreButton);

        /// <summary>
        /// Each simple dialog kind has its own window id, e.g.
        /// "MapsUIMapsUIIdentifiersErrorSimpleDialogWindow" and
        /// "MapsUIMapsUIIdentifiersWarningSimpleDialogWindow".
        /// </summary>
        public const string CustomSimpleDialogWindow = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(CustomSimpleDialogWindow);
        public const string ErrorSimpleDialogWindow = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(ErrorSimpleDialogWindow);
        public const string NoneSimpleDialogWindow = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(NoneSimpleDialogWindow);
        public const string WarningSimpleDialogWindow = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(WarningSimpleDialogWindow);
        public const string QuestionSimpleDialogWindow = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(QuestionSimpleDialogWindow);
        public const string InfoSimpleDialogWindow = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(InfoSimpleDialogWindow);

        // MessageDialog
        public const string MessageDialog = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(MessageDialog);
        public const string MessageDialogContent = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(MessageDialogContent);

        //TileSetTemplateView
        public const string TileSetTemplateControl = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(TileSetTemplateControl);
        /// <summary>
        /// These template ids are distinct from TemplatesComboBox and TemplateNameTextBox, since
        /// every field name differs.
        /// </summary>
        public const string TileSetTemplateListBox = nameof(MapsUI) + nameof(MapsUIIdentifiers) + nameof(TileSetTemplateListBox);
    }
}
