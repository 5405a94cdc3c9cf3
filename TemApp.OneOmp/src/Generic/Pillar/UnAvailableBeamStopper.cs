/*
 * Stands in for a missing beam stopper: IsAvailable reports false so callers can check first,
 * while reading State, Insert and Retract each throw BeamStopperException with the same message.
 */
using Rendario.Applications.Common.Omp.Interface;

namespace TemApp.OneOmp.Generic.Pillar
{
    public sealed class UnAvailableBeamStopper : IBeamStopper
    {
        private const string BeamStopperNotAvailableMessage = "Beam stopper is not available.";

        public bool IsAvailable => false;

        public BeamStopperState State => throw new BeamStopperException(BeamStopperNotAvailableMessage);

        public void Insert()
        {
            throw new BeamStopperException(BeamStopperNotAvailableMessage);
        }

        public void Retract()
        {
            throw new BeamStopperException(BeamStopperNotAvailableMessage);
        }
    }
}
