/*
 * Enumerates three field-of-view states: Normal, Invalid and Disabled.
 */
namespace Maps.Plugins.Interfaces.Services
{
    public enum FovState
    {
        Normal,
        Invalid,
        Disabled
    }
}
