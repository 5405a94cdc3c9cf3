// Stand-in for the server's aperture mechanism interop (IomApertureMechanismRCW).
using System.Collections.Generic;

namespace IomApertureMechanismRCW
{
    public enum enApertureMechanism { eAM1, eAM2, eAM3, eAM4, eAM5, eAM6 }
    public enum enApertureMechanismType { eCondenser, eObjective, eSwitchingSelectedAreaDiffraction }
    public enum enApertureMechanismState { eApertureUnknown, eApertureFaulted, eApertureInCoarsePosition, eApertureInFinePosition, eApertureInManualMode, eApertureMoving, eApertureOut, eApertureApertureRemovalInProgress }
    public enum enApertureType { eAperturePosition, eApertureSelArea, eApertureDetectorInner, eApertureDetectorOuter, eApertureDetectorSDD, eApertureDetectorDF4 }

    public class Aperture
    {
        public string Name { get; set; }
        public double Diameter { get; set; }
    }

    /// <summary>One motorised aperture strip: its apertures and the selected one.</summary>
    public class IApertureMechanism
    {
        public enApertureMechanism Id { get; set; }
        public enApertureMechanismType Type { get; set; } = enApertureMechanismType.eCondenser;
        public enApertureMechanismState State { get; set; } = enApertureMechanismState.eApertureInFinePosition;
        public bool IsC2Aperture { get; set; }
        public List<Aperture> Apertures { get; } = new List<Aperture>();
        public Aperture SelectedAperture { get; set; }
    }
}
