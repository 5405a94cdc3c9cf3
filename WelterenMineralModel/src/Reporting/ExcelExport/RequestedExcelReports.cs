/*
 * Holds ten boolean switches that all start as true. A new instance therefore asks for everything,
 * and a caller sets to false only the ones to leave out.
 */
namespace WelterenMineralModel.Reporting.ExcelExport
{
    public class RequestedExcelReports
    {

        public bool ModalMineralogy { get; set; } = true;
        public bool ElementalAssay { get; set; } = true;
        public bool Deportment { get; set; } = true;
        public bool ParticleSizeDistribution { get; set; } = true;
        public bool GrainSizeDistribution { get; set; } = true;
        public bool Liberation { get; set; } = true;
        public bool Locking { get; set; } = true;
        public bool SampleProperties { get; set; } = true;
        public bool FiducialStageData { get; set; } = true;
        public bool AcquisitionSummary { get; set; } = true;

    }
}
