/*
 * Deletes every file under a tile set's measurement data folder through
 * FileDeletionFactory.DeleteFile, one file at a time in ordinal path order. ConsolePrompt is
 * passed in as the message displayer, so any retry question the deletion raises is answered from
 * the console. The verb counts the files reported as deleted and prints each one as deleted or
 * kept, relative to the data folder. It exits with 0 only when every listed file was deleted.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Rendario.Applications.WelterenMineral.ProcessingTypes;
using Rendario.Applications.WelterenMineral.Utils;
using WelterenAppLib;
using WelterenMineralModel;
using WelterenMineralModel.Measurements.Maps;

namespace Host
{
    /// <summary>
    /// A measurement's files deleted as the application deletes them (part 009's FileDeletionFactory): a file that
    /// cannot be deleted is offered again (Retry) until the user gives up (Cancel).
    /// </summary>
    public static class VerbsMeasurementFiles
    {
        /// <summary>
        /// The host's message box on the console: the message printed, the answer read from the console (r: Retry,
        /// anything else or none: Cancel; questions without choices are answered OK).
        /// </summary>
        private sealed class ConsolePrompt : IMessageDisplayer
        {
            public DialogResult ShowMessage(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, IWin32Window owner = null)
            {
                Console.WriteLine($"{caption}: {text}");
                // Only a Retry/Cancel question waits for input; every other button set is answered
                // OK without reading the console.
                if (buttons != MessageBoxButtons.RetryCancel)
                {
                    return DialogResult.OK;
                }

                Console.WriteLine("[r]etry or [c]ancel?");
                // A null line (end of input) or any answer that does not start with r, ignoring
                // case and surrounding spaces, gives Cancel; for example " Retry" gives Retry and
                // "x" gives Cancel.
                return Console.ReadLine()?.Trim().StartsWith("r", StringComparison.OrdinalIgnoreCase) == true ? DialogResult.Retry : DialogResult.Cancel;
            }

            public void ShowMessage(string text, string caption = null) => ShowMessage(text, caption, MessageBoxButtons.OK, MessageBoxIcon.None);

            public void ShowBusyMessage(string caption, string text, bool useProgress = false, CancellationTokenSource cts = null) => Console.WriteLine($"{caption}: {text}");

            public void SetBusyProgress(int percentage)
            {
            }

            public void CloseBusyMessage()
            {
            }

            /// <summary>
            /// Confirmations are answered Yes without asking.
            /// </summary>
            public DialogResult ShowConfirmationDialog<T>(IWinFormColourTheme colourTheme, IWin32Window owner = null, IInvokableComponent<T> invokableComponent = null) => DialogResult.Yes;
        }

        [Verb("measurement-delete-files", "PROJECT TILESET  delete the files of a tile set's measurement (its data folder: database, X-ray data, BSE image) one by one as the application does (FileDeletionFactory); a file that cannot be deleted is offered again, answered on the console (r: retry, c: cancel); print each file deleted or kept")]
        static int MeasurementDeleteFiles(string[] args)
        {
            var fileSystem = new FileSystem();
            // args[0] is the project file, whose full path and extension-less name are passed on;
            // args[1] must parse as the tile set's Guid, or Guid.Parse throws before anything is
            // deleted.
            var source = new MapsDataSource(Path.GetFullPath(args[0]), Guid.Parse(args[1]), Path.GetFileNameWithoutExtension(args[0]), "Tile set",
                new Rendario.Applications.WelterenMineral.Database.XRayDbContextFactoryFactory(new Rendario.Applications.WelterenMineral.Utils.Databases.MigratedDatabaseCacheManager(), new VerbsDatabase.NoLogicMigration()));
            var prompt = new ConsolePrompt();
            // Ordinal sorting fixes the deletion order; ToList takes the whole list before the
            // first file is deleted.
            var files = fileSystem.EnumerateFiles(source.DataFolder, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal).ToList();
            var deleted = 0;
            foreach (var file in files)
            {
                var done = FileDeletionFactory.DeleteFile(file, fileSystem, prompt);
                deleted += done ? 1 : 0;
                // The + 1 skips the separator after DataFolder, so each enumerated path must begin
                // with DataFolder followed by one separator.
                Console.WriteLine($"{(done ? "deleted" : "kept")} {file.Substring(source.DataFolder.Length + 1)}");
            }

            Console.WriteLine($"{deleted} of {files.Count} file(s) deleted");
            // With no files at all, 0 of 0 counts as success.
            return deleted == files.Count ? 0 : 1;
        }
    }
}
