/*
 * Queues database write actions on a background message pump that the constructor starts.
 * BlockUntilWritesFinished waits until the pump's queue is empty, and Stop returns the task from
 * the pump's asynchronous stop.
 */
using System;
using System.Threading.Tasks;
using Rendario.Applications.WelterenMineral.Utils;

namespace Rendario.Applications.WelterenMineral.Database
{
    public class DbReadWriteSynchroniser : IDbReadWriteSynchroniser
    {
        private readonly BackgroundMessagePump _backgroundWriter;

        public DbReadWriteSynchroniser()
        {
            _backgroundWriter = new BackgroundMessagePump();
            _backgroundWriter.Start();
        }

        public void ScheduleWriteTask(Action action)
        {
            _backgroundWriter.AddWork(action);
        }

        public Task Stop()
        {
            return _backgroundWriter.StopAsync();
        }

        public void BlockUntilWritesFinished()
        {
            _backgroundWriter.BlockUntilEmpty();
        }
    }
}
