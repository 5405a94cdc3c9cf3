/*
 * Manages secondary lists in the X-ray database. One method deletes the existing reporting group
 * entries, reporting groups and secondary lists. The other writes the default secondary list, then
 * a custom list whose reporting groups come from a CSV file. All database work runs on the
 * caller's connection and transaction, so the caller decides whether the changes are committed.
 */
using System.Data;
using System.IO;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Database.SharedCommands;
using WelterenMineralModel.Reporting.SecondaryLists;

namespace WelterenMineralModel.Measurements
{
    public class SecondaryListEngine : ISecondaryListEngine
    {
        private readonly ICreateDefaultSecondaryListCommand _createDefaultSecondaryListCommand;
        private readonly IDemonstrationSecondaryListFactoryFactory _secondaryListFactoryFactory;
        private readonly IFileSystem _fileSystem;

        public SecondaryListEngine(IDemonstrationSecondaryListFactoryFactory secondaryListFactoryFactory,
            ICreateDefaultSecondaryListCommand createDefaultSecondaryListCommand,
            IFileSystem fileSystem)
        {
            _createDefaultSecondaryListCommand = createDefaultSecondaryListCommand;
            _secondaryListFactoryFactory = secondaryListFactoryFactory;
            _fileSystem = fileSystem;
        }

        public void ClearSecondaryListEntries(IXRayDbContext context, IDbTransaction transaction)
        {
            // The statements run in this order, with entries first and lists last.
            string[] commandTexts = { RawSql.DeleteReportingGroupEntries, RawSql.DeleteReportingGroups, RawSql.DeleteSecondaryLists };

            // One command is reused for all three statements; the transaction is set before each
            // one so every delete joins the caller's transaction.
            using (var cmd = context.DbConnection.CreateCommand())
            {
                foreach (var commandText in commandTexts)
                {
                    cmd.CommandText = commandText;
                    cmd.Transaction = transaction;
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Create a custom secondary list based off the Cu example.
        /// </summary>
        public string CreateAllSecondaryLists(IXRayDbContext context, IDbTransaction transaction,
            RecipeId recipeId, IMineralDatabase mineralDatabase, string csvFilename = null, bool throwOnMissingMinerals = false)
        {
            // The default list is written before the custom one, and only the custom list's name
            // is returned.
            _createDefaultSecondaryListCommand.Run(context.DbConnection, transaction);
            return WriteCustomSecondaryList(context, recipeId, csvFilename, throwOnMissingMinerals, mineralDatabase);
        }

        /// <summary>
        /// Without a file name a fixed path is read and missing minerals never throw; with a file
        /// name, throwOnMissingMinerals is passed through.
        /// </summary>
        private string WriteCustomSecondaryList(IXRayDbContext context, RecipeId recipeId, string csvFilename, bool throwOnMissingMinerals, IMineralDatabase mineralDatabase)
        {
            // Load reporting groups from CSV, falling back to the default groups on a parsing error
            var reportingGroupDefinition = csvFilename == null ? SecondaryListReportingGroupFactory.CreateFromCsvAndReturnDefaultIfParsingError(_fileSystem, "c:\\temp\\secondarylist.csv", false) :
                SecondaryListReportingGroupFactory.CreateFromCsvAndReturnDefaultIfParsingError(_fileSystem, csvFilename, throwOnMissingMinerals);

            // Write the mineral groups to the database
            var secondaryListFactory = _secondaryListFactoryFactory.Create(context);
            var newSecondaryList = secondaryListFactory.SaveCuSulphideSecondaryListToContext(recipeId, reportingGroupDefinition, mineralDatabase);

            // The saved list's display name is returned so the caller can find it.
            return newSecondaryList.DisplayName;
        }
    }
}
