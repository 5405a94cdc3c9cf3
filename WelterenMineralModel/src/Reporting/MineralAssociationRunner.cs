namespace WelterenMineralModel.Reporting
{
    /// <summary>
    /// The post-processing pass that works out the mineral associations of a measurement's regions
    /// of interest (MineralAssociationRecords). Registered by the Bootstrapper beside the other
    /// reporting passes; nothing resolves it or calls a member of it, so it holds none.
    /// </summary>
    public class MineralAssociationRunner
    {
    }
}
