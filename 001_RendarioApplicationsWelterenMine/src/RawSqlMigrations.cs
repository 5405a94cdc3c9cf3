namespace Rendario.Applications.WelterenMineral.Database
{
    /// <summary>
    /// SQL used by migrations.
    /// </summary>
    public static class RawSqlMigrations
    {
        public static string RenameColumnOnTable(string table, string oldColumn, string newColumn)
        {
            return $"ALTER TABLE [{table}] RENAME COLUMN [{oldColumn}] TO [{newColumn}]";
        }
    }
}
