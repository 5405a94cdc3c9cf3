/*
 * Assembles the offline calibration set and passes itself as parent, so members reach their
 * siblings through Parent at call time. The basic calibration reads CameraCalibration only inside
 * its methods, so it can be built first. Three properties stay null unless set, and Refresh does
 * nothing.
 */
namespace Rendario.Applications.Common.CalibrationsAccess.Offline
{
    
    public class OfflineCalibrations : ICalibrationService
    {
        public OfflineCalibrations()
        {
            this.BeamRadiusCalibration = new OfflineBeamRadiusCalibration(this);
            this.BasicCalibration = new OfflineBasicCalibration(this);
            this.CameraCalibration = new OfflineCameraCalibration(this);
            this.AutofocusCalibration = new OfflineAutoFocusCalibration();
            this.STEMCalibration = new OfflineSTEMCalibration(this);
        }

        /// <summary>
        /// The public setters let one member be replaced. Members that read siblings through Parent
        /// pick up the replacement on their next call.
        /// </summary>
        public IAutofocusCalibration AutofocusCalibration { get; set; }

        public IBasicCalibration BasicCalibration { get; set; }

        public IBeamRadiusCalibration BeamRadiusCalibration { get; set; }

        public ICameraCalibration CameraCalibration { get; set; }

        public ISTEMCalibration STEMCalibration { get; set; }

        public IStemFocusCalibration StemFocusCalibration { get; set; }

        public IStemDetectorCalibration StemDetectorCalibration { get; set; }

        public IBetaEucentricCalibration BetaEucentricCalibration { get; set; }

        public void Refresh()
        {
        }
    }
}
