// Stand-in for the SEM plug-in's microscope access (Rendario.Applications.Perseus.Plugin.SEM.*): the SEM manager and
// its stage. Stage positions with a sample plane set are specimen coordinates (tilted by the plane); the mechanical
// position has the tilts taken out (zero dip and zero tilt), as the bridge service expects.
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.SAL;
using Position = Rendario.Applications.Perseus.Base.Types.Position;

namespace Rendario.Applications.Perseus.Plugin.SEM.Base
{
    public interface ISemStage
    {
        Position StageToMechanical(Position stagePosition);
    }
}

namespace Rendario.Applications.Perseus.Plugin.SEM.Interfaces
{
    using Rendario.Applications.Perseus.Plugin.SEM.Base;

    public interface IStage : ISemStage
    {
        bool IsSamplePlaneSet { get; }
        CoordinateSystem DefaultCoordinateSystem { get; }
    }

    public class Stage : IStage
    {
        public bool IsSamplePlaneSet { get; set; }
        public CoordinateSystem DefaultCoordinateSystem { get; set; } = CoordinateSystem.Raw;

        public Position StageToMechanical(Position stagePosition)
        {
            return new Position(stagePosition.X, stagePosition.Y, stagePosition.Z, stagePosition.R, Angle.Empty, Angle.Empty);
        }
    }
}

namespace Rendario.Applications.Perseus.Plugin.SEM.Interoperability
{
    using Rendario.Applications.Perseus.Plugin.SEM.Base;

    public interface ISemManager
    {
        ISemStage Stage { get; }
    }

    public class SemManager : ISemManager
    {
        public SemManager(ISemStage stage)
        {
            Stage = stage;
        }

        public ISemStage Stage { get; }
    }
}
