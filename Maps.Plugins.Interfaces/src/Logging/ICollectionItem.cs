/*
 * A collection item exposes one method that returns a name for showing to users.
 */
namespace Maps.Plugins.Interfaces.Logging
{
    public interface ICollectionItem
    {
        string GetUserFriendlyName();
    }
}
