namespace WelterenMineralModel.Reporting
{
    /// <summary>
    /// Aggregates the mineralogy of several measurements (beside MineralogyLoader, which loads one).
    /// Registered by the Bootstrapper; nothing resolves it or calls a member of it, so it holds none.
    /// </summary>
    public class MineralogyAggregator
    {
    }
}
