/*
 * Opens Mineral Reference database contexts for callers and turns dataset-loading failures into
 * user-facing error messages. The constructor subscribes to the connection factory's retry and
 * success events so that a busy message appears while reconnecting and closes once a connection is
 * made. Both `WithNewMreContext` overloads go through the generic one, which connects in
 * read-write mode, runs the caller's work and disposes the context afterwards.
 */
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.ProcessingTypes;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Utils.Databases;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WelterenMineralModel.RecipeHelpers
{
    public class ErrorHandledMreContextFactory : IErrorHandledMreContextFactory
    {
        private readonly IMineralReferenceDbContextFactory _mreDbContextFactory;
        private readonly IMessageDisplayer _messageDisplayer;

        public ErrorHandledMreContextFactory(IMineralReferenceDbContextFactory mreDbContextFactory, IMessageDisplayer messageDisplayer)
        {
            _messageDisplayer = messageDisplayer;
            _mreDbContextFactory = mreDbContextFactory;
            // The handler below captures this counter, so every retry event raised by this factory
            // instance shares it.
            int attempt = 1;
            _mreDbContextFactory.OnConnectionRetry += (ts) =>
            {
                Task.Run(() =>
                {
                    // Only the retry that finds the counter at 1 shows the busy message, and the
                    // counter moves on after each check.
                    if (attempt++ == 1)
                    {
                        messageDisplayer.ShowBusyMessage("There is a problem accessing the Mineral Reference Database", "Attempting to reconnect...");
                    }
                });
            };
            _mreDbContextFactory.OnConnectionSucceeded += () =>
            {
                Task.Run(() =>
                {
                    messageDisplayer.CloseBusyMessage();
                });
            };
        }

        public void WithNewMreContext(Action<IXRayDbContext> action)
        {
            // The action is wrapped as a function returning a discarded value, so it gets the same
            // connection and error handling as the generic overload.
            var dummyValue = true;
            WithNewMreContext<bool>((db) =>
            {
                action(db);
                return dummyValue;
            });
        }

        public T WithNewMreContext<T>(Func<IXRayDbContext, T> func)
        {
            try
            {
                // The context is disposed when `func` returns or throws.
                using (var db = _mreDbContextFactory.Connect(DbConnectMode.ReadWrite))
                {
                    return func(db);
                }
            }
            catch (InvalidDatasetException ex)
            {
                // The inner exception's type decides which message is shown; exception types other
                // than `InvalidDatasetException` propagate to the caller.
                if (ex.InnerException is InvalidDataException)
                {
                    this._messageDisplayer.ShowMessage("The Mineral Reference database has been automatically updated to a newer version, and cannot be opened. Please install the latest version of Nanomin.", "Critical Error", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);

                }
                else if (ex.InnerException is FileNotFoundException)
                {
                    _messageDisplayer.ShowMessage("Can't find the Mineral Reference Editor database", "Critical Error", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                }
                else
                {
                    _messageDisplayer.ShowMessage("Unknown error trying to load recipes", "Critical Error", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                }

            }

            // Reached only after a handled failure, so callers get null, zero or false instead of
            // a result.
            return default(T);
        }
    }
}
