namespace Core.Shared.Utilities.Interfaces.Services
{
    /// <summary>
    /// Creates proxies to a service running on the given host and port.
    /// </summary>
    public interface IProxyFactory
    {
        T Get<T>(string hostName, uint portNumber);
    }
}
