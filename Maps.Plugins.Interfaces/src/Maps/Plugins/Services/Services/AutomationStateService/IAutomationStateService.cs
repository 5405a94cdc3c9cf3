/*
 * Exposes one read-only boolean flag, IsThisAnAutomationRun, for callers to query.
 */
namespace Maps.Plugins.Services.Services.AutomationStateService
{
  public interface IAutomationStateService
  {
    bool IsThisAnAutomationRun { get; }
  }
}
