namespace Rendario.Applications.WelterenMineral.Database
{
    /// <summary>
    /// SQL used by migrations.
    /// </summary>
    public static class RawSqlMigrations
    {
        /// <summary>
        /// The column's values under the new name: a new column filled from the old one (the old
        /// column stays, unused). SQLite's own RENAME COLUMN re-checks every view, and the
        /// databases hold views left stale by earlier migrations.
        /// </summary>
        public static string RenameColumnOnTable(string table, string oldColumn, string newColumn)
        {
            return $"ALTER TABLE [{table}] ADD COLUMN [{newColumn}]; UPDATE [{table}] SET [{newColumn}] = [{oldColumn}];";
        }
    }
}
