/*
 * Sets the detector-angle spectrum property of mineral reference spectra whose SEM model is
 * "Mobile SEM". The angle comes from EdsGeometry.GetXrayDetectorAngleBackup for the name returned
 * by DeviceNameMangler.GetSemName. A single parameterized UPDATE then writes it inside the
 * migration's connection and transaction.
 */
namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    using System;
    using System.Data;

    using Rendario.Applications.WelterenMineral.BasicTypes.Hardware;

    using FluentMigrator;

    [Migration(201511201402L)]
    public class SetMobileSemMineralSpectraTo38DegreeDetectorAngle : MreMigration
    {
        /// <summary>
        /// This is the PropertyDescriptor Id of the detector-angle property. The UPDATE uses it to
        /// pick, for each spectrum, only the SpectrumProperty rows holding that property.
        /// </summary>
        private static readonly Guid DetectorAnglePropertyDescriptorGuid =
            Guid.Parse("086AF9C6-B749-4CE1-B110-AC78C796E470");

        public override void Up()
        {
            var mobileSem = DeviceNameMangler.GetSemName("Mobile SEM");
            // efaultDetectorAngle is the value written into ValueDouble of every matched row.
            var efaultDetectorAngle = EdsGeometry.GetXrayDetectorAngleBackup(mobileSem);

            // This needs to check the id of the property descriptor, then get the net of all spectra for that PD
            // matching the Mobile SEM sem id and update them
            var updateMobileSemDetectorAngleSql = string.Format(
                "UPDATE SpectrumProperty SET ValueDouble=@DetectorAngle WHERE SpectrumProperty.PropertyDescriptor_Id=@Id AND SpectrumProperty.Spectrum_Id IN (SELECT Id FROM MineralReferenceSpectra WHERE MineralReferenceSpectra.SystemConfig_SEMModel='{0}');",
                "Mobile SEM");

            // The statement matches spectra by the literal "Mobile SEM" in SystemConfig_SEMModel,
            // formatted into the SQL. The angle and the descriptor Id are bound as parameters.
            // Spectra with any other SEM model, and properties with any other descriptor, are left
            // unchanged.
            this.Execute.WithConnection(
                (c, t) =>
                    {
                        using (var command = c.CreateCommand())
                        {
                            // Attaching the transaction t keeps the update inside the migration's
                            // transaction.
                            command.Transaction = t;

                            command.CommandText = updateMobileSemDetectorAngleSql;
                            command.Parameters.Add(new System.Data.SQLite.SQLiteParameter("@DetectorAngle", DbType.Double) { Value = efaultDetectorAngle });
                            command.Parameters.Add(new System.Data.SQLite.SQLiteParameter("@Id", DbType.Guid) { Value = DetectorAnglePropertyDescriptorGuid });

                            command.ExecuteNonQuery();
                        }
                    });
        }

        public override void Down()
        {
            throw new NotImplementedException("Munted");
        }
    }
}
