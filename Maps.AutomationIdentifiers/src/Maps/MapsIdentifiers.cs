/*
 * Provides the automation id strings for elements of the Maps UI, from menus and toolbars to the
 * status bar and workflow dialog, so code that assigns or looks up an id can share one definition.
 * Each value is joined at compile time from three nameof results: the namespace segment "Maps",
 * the class name "MapsIdentifiers" and the field's own name. MainWindow, for example, holds
 * "MapsMapsIdentifiersMainWindow". There are no methods, no state and no required call order, and
 * the comment headers only group fields without adding anything to the values. Being const, the
 * strings are copied into each assembly that reads them, which sees a changed value only after it
 * is rebuilt.
 */
namespace Maps.AutomationIdentifiers.Maps
{
    /// <summary>
    /// A helper class that contains information about WPF automation ids in the Maps UI.
    /// </summary>
    public static class MapsIdentifiers
    {
        //General
        public const string MainWindow = nameof(Maps) + nameof(MapsIdentifiers) + nameof(MainWindow);
        /// <summary>
        /// Each value ends in nameof of its own field, so renaming a field also changes its string.
        /// Renamed to ErrorDialog, this one would hold "MapsMapsIdentifiersErrorDialog", and
        /// anything that compares against the old literal text instead of this constant would no
        /// longer match.
        /// </summary>
        public const string ErrorPopup = nameof(Maps) + nameof(MapsIdentifiers) + nameof(ErrorPopup);
        /// <summary>
        /// A field name that starts with a shorter one gives a longer id, not a shared one.
        /// ErrorPopup and ErrorPopupTextBlock give "MapsMapsIdentifiersErrorPopup" and
        /// "MapsMapsIdentifiersErrorPopupTextBlock", so only an exact comparison, not a prefix or
        /// contains test, picks out the first.
        /// </summary>
        public const string ErrorPopupTextBlock = nameof(Maps) + nameof(MapsIdentifiers) + nameof(ErrorPopupTextBlock);
        public const string ErrorPopupFinalTextBox = nameof(Maps) + nameof(MapsIdentifiers) + nameof(ErrorPopupFinalTextBox);
        public const string OverviewMenuItem = nameof(Maps) + nameof(MapsIdentifiers) + nameof(OverviewMenuItem);
        public const string OverviewResetButton = nameof(Maps) + nameof(MapsIdentifiers) + nameof(OverviewResetButton);
        public const string OverviewCenterButton = nameof(Maps) + nameof(MapsIdentifiers) + nameof(OverviewCenterButton);
        /// <summary>
        /// OverviewViewerControl and the ViewerControl field further down are separate ids,
        /// "MapsMapsIdentifiersOverviewViewerControl" and "MapsMapsIdentifiersViewerControl",
        /// because the whole field name is part of each value.
        /// </summary>
        public const string OverviewViewerControl = nameof(Maps) + nameof(MapsIdentifiers) + nameof(OverviewViewerControl);
        /// <summary>
        /// The three coarse-place points each get a fixed field that differs only in its digit.
        /// Unlike the "{0}" format ids in MapsUIIdentifiers, there is no indexed form here, so
        /// every further point would need a field of its own.
        /// </summary>
        public const string CoarsePlacePoint1MenuItem = nameof(Maps) + nameof(MapsIdentifiers) + nameof(CoarsePlacePoint1MenuItem);
        public const string CoarsePlacePoint2MenuItem = nameof(Maps) + nameof(MapsIdentifiers) + nameof(CoarsePlacePoint2MenuItem);
        public const string CoarsePlacePoint3MenuItem = nameof(Maps) + nameof(MapsIdentifiers) + nameof(CoarsePlacePoint3MenuItem);
        public const string DriveStageMenuItem = nameof(Maps) + nameof(MapsIdentifiers) + nameof(DriveStageMenuItem);
        /// <summary>
        /// AlignPoint1MenuItem and AlignPoint2MenuItem follow the same numbered pattern, giving
        /// "MapsMapsIdentifiersAlignPoint1MenuItem" and "MapsMapsIdentifiersAlignPoint2MenuItem".
        /// </summary>
        public const string AlignPoint1MenuItem = nameof(Maps) + nameof(MapsIdentifiers) + nameof(AlignPoint1MenuItem);
        public const string AlignPoint2MenuItem = nameof(Maps) + nameof(MapsIdentifiers) + nameof(AlignPoint2MenuItem);
        public const string CancelAlignMenuItem = nameof(Maps) + nameof(MapsIdentifiers) + nameof(CancelAlignMenuItem);
        public const string AddTilesHereMenuItem = nameof(Maps) + nameof(MapsIdentifiers) + nameof(AddTilesHereMenuItem);
        public const string AddSiteOfInterestMenuItem = nameof(Maps) + nameof(MapsIdentifiers) + nameof(AddSiteOfInterestMenuItem);
        public const string TileSetActionMenuItem = nameof(Maps) + nameof(MapsIdentifiers) + nameof(TileSetActionMenuItem);
        public const string OpenZStackMenuItem = nameof(Maps) + nameof(MapsIdentifiers) + nameof(OpenZStackMenuItem);
        public const string StitchMenuItem = nameof(Maps) + nameof(MapsIdentifiers) + nameof(StitchMenuItem);
        public const string SnapToStagePositionMenuItem = nameof(Maps) + nameof(MapsIdentifiers) + nameof(SnapToStagePositionMenuItem);
        public const string OpenCurrentTileMenuItem = nameof(Maps) + nameof(MapsIdentifiers) + nameof(OpenCurrentTileMenuItem);
        public const string AcquireMenuItem = nameof(Maps) + nameof(MapsIdentifiers) + nameof(AcquireMenuItem);
        public const string QueueTileMenuItem = nameof(Maps) + nameof(MapsIdentifiers) + nameof(QueueTileMenuItem);
        public const string OpenTileImageFolderMenuItem = nameof(Maps) + nameof(MapsIdentifiers) + nameof(OpenTileImageFolderMenuItem);
        public const string OpenSourceImageMenuItem = nameof(Maps) + nameof(MapsIdentifiers) + nameof(OpenSourceImageMenuItem);
        public const string ClearDigitalRotationMenuItem = nameof(Maps) + nameof(MapsIdentifiers) + nameof(ClearDigitalRotationMenuItem);
        /// <summary>
        /// Like every field here, this one is public and const, so it can appear in attribute
        /// arguments, switch case labels and default parameter values as well as in ordinary
        /// expressions.
        /// </summary>
        public const string GoodAlignmentCheckBox = nameof(Maps) + nameof(MapsIdentifiers) + nameof(GoodAlignmentCheckBox);

        // MapsWindow
        public const string MainMenuBar = nameof(Maps) + nameof(MapsIdentifiers) + nameof(MainMenuBar);

        /// <summary>
        /// Each menu has an id for the menu itself, followed by ids for its items whose field names
        /// start with the menu's name. The View, Options and Help groups below use the same layout.
        /// </summary>
        public const string FileMenu = nameof(Maps) + nameof(MapsIdentifiers) + nameof(FileMenu);
        public const string FileNewProjectMenuItem = nameof(Maps) + nameof(MapsIdentifiers) + nameof(FileNewProjectMenuItem);
        public const string FileOpenProjectMenuItem = nameof(Maps) + nameof(MapsIdentifiers) + nameof(FileOpenProjectMenuItem);
        public const string FileImportProjectMenuItem = nameof(Maps) + nameof(MapsIdentifiers) + nameof(FileImportProjectMenuItem);
        public const string FileProjectPropertiesMenuItem = nameof(Maps) + nameof(MapsIdentifiers) + nameof(FileProjectPropertiesMenuItem);
        public const string FileOpenProjectFolderMenuItem = nameof(Maps) + nameof(MapsIdentifiers) + nameof(FileOpenProjectFolderMenuItem);
        public const string FileImportGridMenuItem = nameof(Maps) + nameof(MapsIdentifiers) + nameof(FileImportGridMenuItem);
        public const string FileImportImagesMenuItem = nameof(Maps) + nameof(MapsIdentifiers) + nameof(FileImportImagesMenuItem);
        /// <summary>
        /// These two differ only by "As", yielding
        /// "MapsMapsIdentifiersFileSaveScreenshotAsMenuItem" and
        /// "MapsMapsIdentifiersFileSaveScreenshotMenuItem".
        /// </summary>
        public const string FileSaveScreenshotAsMenuItem = nameof(Maps) + nameof(MapsIdentifiers) + nameof(FileSaveScreenshotAsMenuItem);
        public const string FileSaveScreenshotMenuItem = nameof(Maps) + nameof(MapsIdentifiers) + nameof(FileSaveScreenshotMenuItem);
        public const string FileQuitMenuItem = nameof(Maps) + nameof(MapsIdentifiers) + nameof(FileQuitMenuItem);

        public const string ViewMenu = nameof(Maps) + nameof(MapsIdentifiers) + nameof(ViewMenu);
        public const string ViewHideAllAnnotationsMenuItem = nameof(Maps) + nameof(MapsIdentifiers) + nameof(ViewHideAllAnnotationsMenuItem);
        public const string ViewShowLayerNameAnnotationsMenuItem = nameof(Maps) + nameof(MapsIdentifiers) + nameof(ViewShowLayerNameAnnotationsMenuItem);
        public const string ViewAnimatePanZoomMenuItem = nameof(Maps) + nameof(MapsIdentifiers) + nameof(ViewAnimatePanZoomMenuItem);
        public const string ViewShowLayerActionPanelMenuItem = nameof(Maps) + nameof(MapsIdentifiers) + nameof(ViewShowLayerActionPanelMenuItem);
        public const string ViewPresentationModeMenuItem = nameof(Maps) + nameof(MapsIdentifiers) + nameof(ViewPresentationModeMenuItem);

        public const string OptionsMenu = nameof(Maps) + nameof(MapsIdentifiers) + nameof(OptionsMenu);
        public const string OptionsSettingsMenuItem = nameof(Maps) + nameof(MapsIdentifiers) + nameof(OptionsSettingsMenuItem);
        public const string OptionsTileSetTemplatesMenuItem = nameof(Maps) + nameof(MapsIdentifiers) + nameof(OptionsTileSetTemplatesMenuItem);

        public const string HelpMenu = nameof(Maps) + nameof(MapsIdentifiers) + nameof(HelpMenu);
        /// <summary>
        /// HelpMenu's value "MapsMapsIdentifiersHelpMenu" is the start of HelpMenuItem's
        /// "MapsMapsIdentifiersHelpMenuItem", another case where only exact equality tells two ids
        /// apart.
        /// </summary>
        public const string HelpMenuItem = nameof(Maps) + nameof(MapsIdentifiers) + nameof(HelpMenuItem);
        public const string HelpGenerateBugReportMenuItem = nameof(Maps) + nameof(MapsIdentifiers) + nameof(HelpGenerateBugReportMenuItem);
        public const string HelpOpenBugReportFolderMenuItem = nameof(Maps) + nameof(MapsIdentifiers) + nameof(HelpOpenBugReportFolderMenuItem);
        public const string HelpOpenApplicationLogsMenuItem = nameof(Maps) + nameof(MapsIdentifiers) + nameof(HelpOpenApplicationLogsMenuItem);
        public const string HelpOpenProjectLogMenuItem = nameof(Maps) + nameof(MapsIdentifiers) + nameof(HelpOpenProjectLogMenuItem);
        public const string HelpAboutMenuItem = nameof(Maps) + nameof(MapsIdentifiers) + nameof(HelpAboutMenuItem);

        /// <summary>
        /// ProjectNameTextBlock is not the same id as MapsUIIdentifiers.ProjectNameTextBox. Besides
        /// TextBlock against TextBox, the namespace and class parts differ:
        /// "MapsMapsIdentifiersProjectNameTextBlock" against
        /// "MapsUIMapsUIIdentifiersProjectNameTextBox".
        /// </summary>
        public const string ShowLeftPanelButton = nameof(Maps) + nameof(MapsIdentifiers) + nameof(ShowLeftPanelButton);
        public const string ProjectNameTextBlock = nameof(Maps) + nameof(MapsIdentifiers) + nameof(ProjectNameTextBlock);
        public const string TreeViewLayerControl = nameof(Maps) + nameof(MapsIdentifiers) + nameof(TreeViewLayerControl);
        public const string PropertiesTabControl = nameof(Maps) + nameof(MapsIdentifiers) + nameof(PropertiesTabControl);

        /// <summary>
        /// Each radio button on the action toolbar has its own id rather than one id per group,
        /// e.g. LineMeasurementRadioButton holds "MapsMapsIdentifiersLineMeasurementRadioButton".
        /// </summary>
        public const string ActionToolBar = nameof(Maps) + nameof(MapsIdentifiers) + nameof(ActionToolBar);
        public const string MoveAndResizeRadioButton = nameof(Maps) + nameof(MapsIdentifiers) + nameof(MoveAndResizeRadioButton);
        public const string LineMeasurementRadioButton = nameof(Maps) + nameof(MapsIdentifiers) + nameof(LineMeasurementRadioButton);
        public const string AngleMeasurementRadioButton = nameof(Maps) + nameof(MapsIdentifiers) + nameof(AngleMeasurementRadioButton);
        public const string ZoomToSelectionRadioButton = nameof(Maps) + nameof(MapsIdentifiers) + nameof(ZoomToSelectionRadioButton);
        /// <summary>
        /// The three AddTileSet radio buttons are separate ids, and
        /// MapsUIIdentifiers.AddTileSetButton, "MapsUIMapsUIIdentifiersAddTileSetButton", is yet
        /// another.
        /// </summary>
        public const string AddTileSetRadioButton = nameof(Maps) + nameof(MapsIdentifiers) + nameof(AddTileSetRadioButton);
        public const string AddTileSetCircularRadioButton = nameof(Maps) + nameof(MapsIdentifiers) + nameof(AddTileSetCircularRadioButton);
        public const string AddTileSetFreehandRadioButton = nameof(Maps) + nameof(MapsIdentifiers) + nameof(AddTileSetFreehandRadioButton);
        public const string AddAreaOfInterestRadioButton = nameof(Maps) + nameof(MapsIdentifiers) + nameof(AddAreaOfInterestRadioButton);
        public const string SaveImageToFileRadioButton = nameof(Maps) + nameof(MapsIdentifiers) + nameof(SaveImageToFileRadioButton);
        public const string StitchSelectionRadioButton = nameof(Maps) + nameof(MapsIdentifiers) + nameof(StitchSelectionRadioButton);

        /// <summary>
        /// ResetViewButton and CenterViewButton differ from OverviewResetButton and
        /// OverviewCenterButton above, giving four distinct ids even though the names look alike.
        /// </summary>
        public const string ResetViewButton = nameof(Maps) + nameof(MapsIdentifiers) + nameof(ResetViewButton);
        public const string CenterViewButton = nameof(Maps) + nameof(MapsIdentifiers) + nameof(CenterViewButton);
        public const string GoToMicroscopeFovButton = nameof(Maps) + nameof(MapsIdentifiers) + nameof(GoToMicroscopeFovButton);
        public const string TakeScreenshotButton = nameof(Maps) + nameof(MapsIdentifiers) + nameof(TakeScreenshotButton);
        public const string GlobalAlignmentButton = nameof(Maps) + nameof(MapsIdentifiers) + nameof(GlobalAlignmentButton);
        public const string AlignToHolderButton = nameof(Maps) + nameof(MapsIdentifiers) + nameof(AlignToHolderButton);
        public const string StartWorkflowButton = nameof(Maps) + nameof(MapsIdentifiers) + nameof(StartWorkflowButton);
        public const string ShowRightPanelButton = nameof(Maps) + nameof(MapsIdentifiers) + nameof(ShowRightPanelButton);

        // PluginToolBar
        public const string PluginToolBar = nameof(Maps) + nameof(MapsIdentifiers) + nameof(PluginToolBar);

        // TileAlignmentView
        public const string TileAlignmentView = nameof(Maps) + nameof(MapsIdentifiers) + nameof(TileAlignmentView);

        /// <summary>
        /// C# allows a field name only once per class, and the view name in the header is not part
        /// of the value. A viewer in another view must therefore use a different field name, as
        /// OverviewViewerControl and MiniViewerControl do.
        /// </summary>
        public const string ViewerControl = nameof(Maps) + nameof(MapsIdentifiers) + nameof(ViewerControl);
        public const string AutoRangeButton = nameof(Maps) + nameof(MapsIdentifiers) + nameof(AutoRangeButton);
        public const string AutoRangeEnabledCheckBox = nameof(Maps) + nameof(MapsIdentifiers) + nameof(AutoRangeEnabledCheckBox);
        public const string SemiLogCheckBox = nameof(Maps) + nameof(MapsIdentifiers) + nameof(SemiLogCheckBox);
        public const string SaturationCheckBox = nameof(Maps) + nameof(MapsIdentifiers) + nameof(SaturationCheckBox);
        public const string MiniViewerControl = nameof(Maps) + nameof(MapsIdentifiers) + nameof(MiniViewerControl);
        public const string WorkflowPanel = nameof(Maps) + nameof(MapsIdentifiers) + nameof(WorkflowPanel);

        public const string ExitWorkflowButton = nameof(Maps) + nameof(MapsIdentifiers) + nameof(ExitWorkflowButton);
        public const string WorkflowStepContentControl = nameof(Maps) + nameof(MapsIdentifiers) + nameof(WorkflowStepContentControl);
        public const string WorkflowEllipse = nameof(Maps) + nameof(MapsIdentifiers) + nameof(WorkflowEllipse);

        /// <summary>
        /// MoveNextButton and FinishButton carry no prefix from the group they are listed under, so
        /// their values are just "MapsMapsIdentifiersMoveNextButton" and
        /// "MapsMapsIdentifiersFinishButton".
        /// </summary>
        public const string MoveNextButton = nameof(Maps) + nameof(MapsIdentifiers) + nameof(MoveNextButton);
        public const string FinishButton = nameof(Maps) + nameof(MapsIdentifiers) + nameof(FinishButton);
        public const string RightPanel = nameof(Maps) + nameof(MapsIdentifiers) + nameof(RightPanel);
        public const string LiveImagingControl = nameof(Maps) + nameof(MapsIdentifiers) + nameof(LiveImagingControl);

        //GammaControl
        public const string GammaGraphControl = nameof(Maps) + nameof(MapsIdentifiers) + nameof(GammaGraphControl);
        public const string GammaSliderControl = nameof(Maps) + nameof(MapsIdentifiers) + nameof(GammaSliderControl);

        // StatusBarControl
        public const string StatusBarControl = nameof(Maps) + nameof(MapsIdentifiers) + nameof(StatusBarControl);
        /// <summary>
        /// StatusBar1TextBlock and StatusBar2TextBlock differ only in the digit, giving
        /// "MapsMapsIdentifiersStatusBar1TextBlock" and "MapsMapsIdentifiersStatusBar2TextBlock".
        /// </summary>
        public const string StatusBar1TextBlock = nameof(Maps) + nameof(MapsIdentifiers) + nameof(StatusBar1TextBlock);
        public const string StatusMessageStatusBarItem = nameof(Maps) + nameof(MapsIdentifiers) + nameof(StatusMessageStatusBarItem);
        public const string StatusBar2TextBlock = nameof(Maps) + nameof(MapsIdentifiers) + nameof(StatusBar2TextBlock);
        public const string FocalReferenceStatusBarItem = nameof(Maps) + nameof(MapsIdentifiers) + nameof(FocalReferenceStatusBarItem);
        public const string ScanRotationStatusBarItem = nameof(Maps) + nameof(MapsIdentifiers) + nameof(ScanRotationStatusBarItem);
        public const string StageRotationStatusBarItem = nameof(Maps) + nameof(MapsIdentifiers) + nameof(StageRotationStatusBarItem);
        public const string MicroscopeConnectionStatusBarItem = nameof(Maps) + nameof(MapsIdentifiers) + nameof(MicroscopeConnectionStatusBarItem);
        /// <summary>
        /// This field lacks the StatusBarItem suffix of its neighbours, and its value follows the
        /// field name exactly: "MapsMapsIdentifiersClearFocalPlaneItem".
        /// </summary>
        public const string ClearFocalPlaneItem = nameof(Maps) + nameof(MapsIdentifiers) + nameof(ClearFocalPlaneItem);
        public const string ListImageStatusBar = nameof(Maps) + nameof(MapsIdentifiers) + nameof(ListImageStatusBar);

        //Workflow Selection Dialogue

        public const string WorkflowSelectionDialogControl = nameof(Maps) + nameof(MapsIdentifiers) + nameof(WorkflowSelectionDialogControl);
        /// <summary>
        /// The WorkflowDialog part of these field names keeps them apart from the toolbar's
        /// StartWorkflowButton: "MapsMapsIdentifiersWorkflowDialogStartWorkflowButton" against
        /// "MapsMapsIdentifiersStartWorkflowButton".
        /// </summary>
        public const string WorkflowDialogAvailableWorkflowsListBox = nameof(Maps) + nameof(MapsIdentifiers) + nameof(WorkflowDialogAvailableWorkflowsListBox);
        public const string WorkflowDialogStartWorkflowButton = nameof(Maps) + nameof(MapsIdentifiers) + nameof(WorkflowDialogStartWorkflowButton);
        public const string WorkflowDialogCancelWorkflowButton = nameof(Maps) + nameof(MapsIdentifiers) + nameof(WorkflowDialogCancelWorkflowButton);
    }
}
