using System;
using System.Threading;
using System.Threading.Tasks;
using Rendario.Applications.WelterenMineral.Database;

namespace WelterenAppLib
{
    /// <summary>
    /// Migrates one X-ray database to the latest version on a background thread of its own, so
    /// the user interface stays responsive. A migration the user declines (the factory's
    /// MigrationIsAboutToHappen handler cancels it) ends the task as cancelled; any other failure
    /// faults it.
    /// </summary>
    public class XrayDbMigrationUx
    {
        private readonly IXRayDbContextFactory _dbContextFactory;

        public XrayDbMigrationUx(IXRayDbContextFactory dbContextFactory)
        {
            _dbContextFactory = dbContextFactory;
        }

        public Task TryMigrate(ThreadPriority priority)
        {
            var completion = new TaskCompletionSource<bool>();
            var thread = new Thread(() =>
            {
                try
                {
                    _dbContextFactory.MigrateToLatest();
                    completion.SetResult(true);
                }
                catch (OperationCanceledException)
                {
                    completion.SetCanceled();
                }
                catch (Exception exception)
                {
                    completion.SetException(exception);
                }
            })
            {
                IsBackground = true,
                Priority = priority,
                Name = "X-ray database migration"
            };
            thread.Start();
            return completion.Task;
        }
    }
}
