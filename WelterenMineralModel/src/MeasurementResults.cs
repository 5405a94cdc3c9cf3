using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.ProcessingTypes;
using System;
using System.Collections.Generic;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;
using System.Linq;

namespace WelterenMineralModel
{
    using Rendario.Applications.WelterenMineral.BasicTypes.ProcessedResults;

    /// <summary>
    /// Dispose releases only ProcessedImages; files on disk are removed only through DeleteData.
    /// </summary>
    public class MeasurementResults : IMeasurementResults, IDisposable
    {
        private readonly string _folder;

        private readonly Action _deleteDataAction;

        public MeasurementResults(string folder, IEnumerable<SolidSolutionCompositionalRangeId> enabledCompositionalRanges, 
            Action deleteDataAction)
        {
            _folder = folder;
            _deleteDataAction = deleteDataAction;
            // Copies into a list, so later changes to the passed sequence do not show here.
            EnabledCompositionalRanges = enabledCompositionalRanges.ToList();
        }

        public string Folder { get { return _folder; } }
        public List<SolidSolutionCompositionalRangeId> EnabledCompositionalRanges { get; set; }

        public IProcessedResults ProcessedImages { get; set; }
        public MeasurementPropertiesNew MeasurementProperties { get; set; }

        /// <summary>
        /// For the new folder structure we'll be overriding with the storage CompositionOffload, which
        /// cna not be disposed as we may share references across multiple materials (i.e. Goethite Goethite Olivine
        /// Ankerite and Goethite Goethite Olivine Albite share the Olivine layer, if we delete the SSA.Mapping and the Composition offload the second will crash.
        /// </summary>
        public void DeleteData()
        {
            // Deleting the data is left entirely to the action given at construction.
            _deleteDataAction();
        }

        public void Dispose()
        {
            // Nulled after disposing so a second Dispose does nothing.
            if (ProcessedImages != null)
            {
                ProcessedImages.Dispose();
                ProcessedImages = null;
            }
        }
    }
}
