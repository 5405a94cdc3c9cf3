namespace Rendario.Applications.WelterenMineral.BasicTypes
{
    /// <summary>
    /// Tracks an edited threshold against its last saved value, so the caller can tell when a save
    /// is pending.
    /// </summary>
    public class ThresholdValues
    {
        /// <summary>
        /// A threshold as saved: its current value is the saved one.
        /// </summary>
        public ThresholdValues(int savedValue)
        {
            CurrentValue = savedValue;
            SavedValue = savedValue;
        }

        public int CurrentValue { get; set; }

        public int SavedValue { get; set; }

        public bool Changed => CurrentValue != SavedValue;

        public void Save()
        {
            SavedValue = CurrentValue;
        }
    }
}
