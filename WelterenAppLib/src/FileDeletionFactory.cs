/*
 * Deletes a file through the supplied file system, and whenever deletion throws any exception,
 * shows a Retry/Cancel warning naming the file. The loop has no retry limit: it repeats until
 * deletion succeeds, which returns true, or the user picks Cancel, which returns false.
 */
using System;
using System.Windows.Forms;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.ProcessingTypes;

namespace WelterenAppLib
{
    public static class FileDeletionFactory
    {
        public static bool DeleteFile(string filename, IFileSystem fileSystem,
                                      IMessageDisplayer messageDisplayer)
        {
            while (true)
            {
                try
                {
                    fileSystem.DeleteFile(filename);
                    return true;
                }
                catch (Exception)
                {
                    if (messageDisplayer.ShowMessage(string.Format("Unable to delete file {0} - please confirm it's not open in some other application", filename),
                                                 "Warning",
                                                 MessageBoxButtons.RetryCancel,
                                                 MessageBoxIcon.Hand) == DialogResult.Cancel)
                        return false;
                }

            }
        }
    }
}
