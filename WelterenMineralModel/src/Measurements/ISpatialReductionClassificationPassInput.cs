using System.Collections.Generic;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using System.Drawing;
using Rendario.Applications.WelterenMineral.ProcessingTypes;

namespace WelterenMineralModel.Measurements
{
    /// <summary>
    /// Interface to distinguish Spatial Reduction Classification pass from the rest.
    /// </summary>
    public interface ISpatialReductionClassificationPassInput
    {
        /// <summary>
        /// Returns the solid solutions not allowed at the given pixel coordinate.
        /// </summary>
        IEnumerable<SolidSolutionName> GetDisallowedSolidSolutions(Point pixelCoordinates);
        /// <summary>
        /// Records a solid solution against one pixel position.
        /// </summary>
        void AddSolidSolutionAtPixel(IXRayPosition pixel, SolidSolutionName solidSolution);
    }
}
