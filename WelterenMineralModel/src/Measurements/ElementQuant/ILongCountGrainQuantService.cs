/*
 * Contract for recomputing element quantification for all grains; it exposes a sum spectrum
 * quantification service and takes a database context factory when initialised.
 */
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.ProcessingTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.EdsCalibration;

namespace WelterenMineralModel.Measurements.ElementQuant
{
    public interface ILongCountGrainQuantService
    {
        ISumSpectrumElementQuantificationService SumSpectrumQuantService { get; }
        /// <summary>
        /// ComputeAllGrainQuantification takes no context, so the factory passed here is the only
        /// database access this contract provides.
        /// </summary>
        void Initialize(IXRayDbContextFactory contextFactory);
        /// <summary>
        /// Recompute all the element quantification results using current elements.
        /// </summary>
        void ComputeAllGrainQuantification(IProgressDisplay progressDisplay = null);
    }
}
