/*
 * Holds the automation id strings for the job panel, its tab items, the job queue tab and the
 * post-acquisition and post-processing lists. Each value is "MapsUI" + "JobControlIdentifiers" +
 * the field name, so JobQueueTabItem holds "MapsUIJobControlIdentifiersJobQueueTabItem".
 */
namespace Maps.AutomationIdentifiers.MapsUI
{
    public static class JobControlIdentifiers
    {
        /// <summary>
        /// The panel's own id is "MapsUIJobControlIdentifiersJobControl". MapsUIIdentifiers has a
        /// field of the same name whose value differs in its class part.
        /// </summary>
        public const string JobControl = nameof(MapsUI) + nameof(JobControlIdentifiers) + nameof(JobControl);

        public const string JobTabControl = nameof(MapsUI) + nameof(JobControlIdentifiers) + nameof(JobTabControl);
        public const string JobQueueTabItem = nameof(MapsUI) + nameof(JobControlIdentifiers) + nameof(JobQueueTabItem);
        public const string ProcessingTabItem = nameof(MapsUI) + nameof(JobControlIdentifiers) + nameof(ProcessingTabItem);
        public const string NotificationsTabItem = nameof(MapsUI) + nameof(JobControlIdentifiers) + nameof(NotificationsTabItem);

        //JobQueueTabControl
        public const string JobQueueTabControl = nameof(MapsUI) + nameof(JobControlIdentifiers) + nameof(JobQueueTabControl);

        public const string SelectAllButton = nameof(MapsUI) + nameof(JobControlIdentifiers) + nameof(SelectAllButton);
        public const string DeselectAllButton = nameof(MapsUI) + nameof(JobControlIdentifiers) + nameof(DeselectAllButton);
        public const string ShowCompletedCheckBox = nameof(MapsUI) + nameof(JobControlIdentifiers) + nameof(ShowCompletedCheckBox);
        public const string JobQueueListBox = nameof(MapsUI) + nameof(JobControlIdentifiers) + nameof(JobQueueListBox);
        public const string OpenJobDetailsButton = nameof(MapsUI) + nameof(JobControlIdentifiers) + nameof(OpenJobDetailsButton);
        public const string TotalProgressbar = nameof(MapsUI) + nameof(JobControlIdentifiers) + nameof(TotalProgressbar);
        public const string DequeueButton = nameof(MapsUI) + nameof(JobControlIdentifiers) + nameof(DequeueButton);
        public const string ScheduleCheckBox = nameof(MapsUI) + nameof(JobControlIdentifiers) + nameof(ScheduleCheckBox);

        // PostAcquisitionControl
        public const string PostAcquisitionListBox = nameof(MapsUI) + nameof(JobControlIdentifiers) + nameof(PostAcquisitionListBox);
        /// <summary>
        /// These two differ only in their last word, and the check box's value is
        /// "MapsUIJobControlIdentifiersPostAcquisitionCheckBox".
        /// </summary>
        public const string PostAcquisitionCheckBox = nameof(MapsUI) + nameof(JobControlIdentifiers) + nameof(PostAcquisitionCheckBox);

        // PostProcessingControl
        public const string PostProcessingListBox = nameof(MapsUI) + nameof(JobControlIdentifiers) + nameof(PostProcessingListBox);
    }
}
