/*
 * Holds, per area annotation layer, which template area it is and its position relative to the
 * batch position's stage position. Only the two private fields are serialized as data members, and
 * each property setter raises PropertyChanged so bound views update.
 */
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Runtime.CompilerServices;
using Rendario.Applications.Perseus.Base.Types;

namespace Rendario.Applications.Perseus.Plugin.Tomography.Plugin.Manager
{
    /// <summary>
    /// Kept separate from TemplateAreaTypeCommon; TomographyConverter maps between the two by
    /// member, not by numeric value.
    /// </summary>
    public enum TemplateAreaType
    {
        [Description("Tracking Area")]
        TrackingArea = 0,
        [Description("Exposure Area")]
        ExposureArea = 1,
        [Description("Focus Area")]
        FocusArea = 2,
        [Description("Condition Area")]
        ConditionArea = 3
    }

    [DataContract]
    public class BatchPositionAreaParameters : INotifyPropertyChanged
    {
        [DataMember]
        private TemplateAreaType templateAreaType;

        [DataMember]
        private Position relativePosition;

        public TemplateAreaType TemplateAreaType
        {
            get
            {
                return templateAreaType;
            }
            set
            {
                templateAreaType = value;
                // Raised on every set, even when the value is unchanged; writing the field
                // directly would skip the notification.
                OnPropertyChanged();
            }
        }

        public Position RelativePosition
        {
            get
            {
                return relativePosition;
            }
            set
            {
                relativePosition = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
