// Build step: writes the database $DB from the SQL file $SQL (run by Mono's csharp with Mono.Data.Sqlite).
using System.IO;
using Mono.Data.Sqlite;
var db = Environment.GetEnvironmentVariable("DB");
File.Delete(db);
using (var connection = new SqliteConnection("Data Source=" + db))
{
    connection.Open();
    using (var command = connection.CreateCommand())
    {
        command.CommandText = File.ReadAllText(Environment.GetEnvironmentVariable("SQL"));
        command.ExecuteNonQuery();
    }
}
