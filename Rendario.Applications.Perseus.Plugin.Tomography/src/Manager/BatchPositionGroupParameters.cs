/*
 * Holds the per-group data of one imported batch position, attached to its layer group through
 * TomographyDataService. Values come from TomographyDataService.SetUpBatchPositionGroupParameters,
 * which converts the stage X/Y to a Position and the operating mode to an instrument mode. The
 * private fields carry the DataMember attributes, so they, not the properties, define the
 * serialized form, and every property setter raises PropertyChanged.
 */
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Runtime.CompilerServices;

using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.Tomography.Plugin.Imports;
using Microscope = Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;

namespace Rendario.Applications.Perseus.Plugin.Tomography.Plugin.Manager
{
    [DataContract]
    public class BatchPositionGroupParameters : INotifyPropertyChanged
    {
        [DataMember]
        private string name;

        [DataMember]
        private string comment;

        [DataMember]
        private double defocus;

        /// <summary>
        /// Only X and Y are filled on import; the Z and A stage values of the source are not
        /// copied.
        /// </summary>
        [DataMember]
        private Position stagePosition;

        [DataMember]
        private BatchPositionStatus batchPositionStatus;

        /// <summary>
        /// Stored as the microscope's InstrumentMode rather than the file's OperatingMode, after
        /// conversion in TomographyConverter.
        /// </summary>
        [DataMember]
        private Microscope.InstrumentMode instrumentMode;

        [DataMember]
        private double tiltAxisAngleInDegrees;

        [DataMember]
        private bool lowDoseEnabled;

        [DataMember]
        private bool usePhasePlate;

        /// <summary>
        /// File name of the overview image as given in the imported data; it is stored here, not
        /// opened.
        /// </summary>
        [DataMember]
        private string overviewImageName;

        public string Name
        {
            get
            {
                return name;
            }
            set
            {
                name = value;
                // OnPropertyChanged takes the property name from CallerMemberName, so the event
                // reports "Name" without a string literal.
                OnPropertyChanged();
            }
        }

        public string Comment
        {
            get
            {
                return comment;
            }
            set
            {
                comment = value;
                OnPropertyChanged();
            }
        }

        public double Defocus
        {
            get
            {
                return defocus;
            }
            set
            {
                defocus = value;
                OnPropertyChanged();
            }
        }

        public Position StagePosition
        {
            get
            {
                return stagePosition;
            }
            set
            {
                stagePosition = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Status is copied as is from the imported position; nothing in this class changes it.
        /// </summary>
        public BatchPositionStatus BatchPositionStatus
        {
            get
            {
                return batchPositionStatus;
            }
            set
            {
                batchPositionStatus = value;
                OnPropertyChanged();
            }
        }

        public Microscope.InstrumentMode InstrumentMode
        {
            get
            {
                return instrumentMode;
            }
            set
            {
                instrumentMode = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Stored in degrees as given; no range check or normalization is done.
        /// </summary>
        public double TiltAxisAngleInDegrees
        {
            get
            {
                return tiltAxisAngleInDegrees;
            }
            set
            {
                tiltAxisAngleInDegrees = value;
                OnPropertyChanged();
            }
        }

        public bool LowDoseEnabled
        {
            get
            {
                return lowDoseEnabled;
            }
            set
            {
                lowDoseEnabled = value;
                OnPropertyChanged();
            }
        }

        public bool UsePhasePlate
        {
            get
            {
                return usePhasePlate;
            }
            set
            {
                usePhasePlate = value;
                OnPropertyChanged();
            }
        }

        public string OverviewImageName
        {
            get
            {
                return overviewImageName;
            }
            set
            {
                overviewImageName = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Null-conditional invoke: with no subscribers, including right after deserialization
        /// before any handler is attached, the call does nothing.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
