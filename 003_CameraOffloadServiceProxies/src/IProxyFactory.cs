namespace CameraOffloadService.Proxies {
   /// <summary>
   /// Creates proxies to the HTTP CameraOffloadService.
   /// </summary>
   public interface IProxyFactory {
      /// <summary>
      /// Gets specific instance of the proxy object of given type.
      /// </summary>
      T Get<T>(string hostName, uint portNumber);
   }
}
