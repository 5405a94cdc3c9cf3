/*
 * Root of a deserialized batch position file, holding the list of positions.
 */
using System.Collections.Generic;

namespace Rendario.Applications.Perseus.Plugin.Tomography.Plugin.Imports
{
    public interface IBatchPositionsList
    {
        List<BatchPositionParameters> BatchPositions { get; set; }
    }
}
