/*
 * Entry points for importing presets and batch positions, from a file path or from an open stream.
 */
using System.IO;

namespace Rendario.Applications.Perseus.Plugin.Tomography.Plugin.Manager
{
    public interface ITomographyImportService
    {
        void ImportPresets();
        void ImportBatchPositions(string fileName);
        void ImportBatchPositions(Stream stream);
    }
}
