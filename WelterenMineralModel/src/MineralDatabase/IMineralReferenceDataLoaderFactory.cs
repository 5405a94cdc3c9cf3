/*
 * Declares two loader sources: one that reads from the results database and one that reads from
 * the mineral reference database.
 */
namespace Rendario.Applications.WelterenMineral.Database.MineralReferenceData
{
    public interface IMineralReferenceDataLoaderFactory
    {
        IMineralReferenceDataLoader CreateFromResultsDatabase();

        IMineralReferenceDataLoader CreateFromMineralReferenceDatabase();
    }
}
