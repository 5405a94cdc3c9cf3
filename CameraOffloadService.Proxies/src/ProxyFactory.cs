using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using Core.Shared.Utilities.Interfaces.Services;
using Core.Shared.Utilities.Services;

namespace CameraOffloadService.Proxies {
   /// <summary>
   /// Creates proxies to the HTTP CameraOffloadService.
   /// </summary>
   public sealed class ProxyFactory : IProxyFactory {
      private Dictionary<Type, Func<string, uint, object>> Factories { get; }

      /// <summary>
      /// Initializes new instance.
      /// </summary>
      public ProxyFactory() {
         // Per-request timeouts are applied by TimeoutHandler, and the HttpClient timeout is set
         // to infinite so it does not cut requests short first.
         var handler = new TimeoutHandler { InnerHandler = new HttpClientHandler() };
         // One HttpClientService, and with it one HttpClient, is shared by every HTTP proxy this
         // factory creates.
         var httpClientService = new HttpClientService(new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan });
         // Only these three proxy types can be created; the update proxy does not use the shared
         // HTTP client because it talks over SignalR.
         Factories = new Dictionary<Type, Func<string, uint, object>> {
            {typeof(MetadataProxy), (hostName, portNumber) => new MetadataProxy(httpClientService, hostName, portNumber) },
            {typeof(CameraOffloadProxy), (hostName, portNumber) => new CameraOffloadProxy(httpClientService, hostName, portNumber) },
            {typeof(CameraOffloadUpdatesProxy), (hostName, portNumber) => new CameraOffloadUpdatesProxy(hostName, portNumber) },
         };
      }

      /// <summary>
      /// Gets specific instance of the proxy object of given type
      /// </summary>
      /// <typeparam name="T">The type of the proxy to be created.</typeparam>
      /// <param name="hostName">The name of host where CameraOffloadService is running. Can not be null or empty.</param>
      /// <param name="portNumber">The port number where CameraOffloadService is listening. Can not be zero.</param>
      /// <returns>Specific proxy instance of given type</returns>
      public T Get<T>(string hostName, uint portNumber) {
         // An unregistered type is rejected before the arguments are checked, so asking for an
         // unknown type always fails the same way.
         if (!Factories.ContainsKey(typeof(T))) {
            throw new InvalidOperationException();
         }

         if (String.IsNullOrEmpty(hostName)) {
            throw new ArgumentNullException(nameof(hostName));
         }

         // A zero port is rejected here, which is the only place this precondition of the proxy
         // constructors is enforced.
         if (portNumber == 0) {
            throw new ArgumentOutOfRangeException(nameof(portNumber));
         }

         // The cast matches because each entry is keyed by the exact type its delegate constructs;
         // asking for an interface type instead of a concrete proxy type fails the lookup above.
         return (T)Factories[typeof(T)].Invoke(hostName, portNumber);
      }
   }
}
