namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    using FluentMigrator;
    
    /// <summary>
    /// Adding a view to handle the fractional composition results.  
    /// </summary>
    /// <seealso cref="FluentMigrator.Migration" />
    [Migration(201807041104)]
    public class AddModalMineralogySampleView : MreMigration
    {
        /// <summary>
        /// Performs the forward database migration.
        /// </summary>
        public override void Up()
        {
            // Concentrations are summed per mineral across every grain, and the inner join leaves
            // out records whose grain no longer exists. The Id column takes the rowid of an
            // arbitrary record in each group, so it is not a stable key.
            this.Execute.Sql(
                        @"Create View ModalMineralogySamples AS
                            Select mm.rowid as Id, mm.MineralId, Sum(mm.PixelConcentrationTotal) as concentrationTotal From
                            ModalMinRecords mm
                            Inner Join Grains on mm.GrainId = Grains.Id
                            Group By mm.MineralId
                            ");
        }
    }
}
