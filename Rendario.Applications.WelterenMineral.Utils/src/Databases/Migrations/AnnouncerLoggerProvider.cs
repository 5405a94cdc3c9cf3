using FluentMigrator.Runner;
using FluentMigrator.Runner.Logging;
using Microsoft.Extensions.Logging;

namespace Rendario.Applications.WelterenMineral.Utils.Databases.Migrations
{
    /// <summary>
    /// Sends FluentMigrator's log to the announcer the runner and processor are given.
    /// </summary>
    public class AnnouncerLoggerProvider : ILoggerProvider
    {
        private readonly IAnnouncer _announcer;

        public AnnouncerLoggerProvider(IAnnouncer announcer)
        {
            _announcer = announcer;
        }

        public ILogger CreateLogger(string categoryName) => new AnnouncerFluentMigratorLogger(_announcer);

        public void Dispose()
        {
        }
    }
}
