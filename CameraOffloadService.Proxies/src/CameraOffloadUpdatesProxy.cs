using CameraOffloadService.Interfaces;
using CameraOffloadService.Interfaces.AcquisitionRun;
using CameraOffloadService.Interfaces.CameraOffloadJob;
using Core.Shared.Utilities;
using Core.Shared.Utilities.Dispatcher;
using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.Interfaces.Dispatcher;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CameraOffloadService.Proxies {

   /// <summary>
   /// Provides proxy to the CameraOffloadUpdatesHub SignalR hub.
   /// </summary>
   public sealed class CameraOffloadUpdatesProxy : DisposableObjectBase, ICameraOffloadUpdates, ICameraOffloadUpdatesEvents {
      /// <summary>
      /// Identifier of the dedicated dispatcher thread on which every hub call and every raised
      /// event runs.
      /// </summary>
      private const string CameraOffloadUpdatesProxyDispatcherId = "CameraOffloadUpdatesProxyDispatcher";

      #region Properties

      private string ServiceURL { get; }

      /// <summary>
      /// Set only when a connection is first built, so error messages quote the URL of the last
      /// connection attempt.
      /// </summary>
      private string CameraOffloadUpdatesURL { get; set; }

      /// <summary>
      /// Null means not connected; ConnectToHub creates the connection on demand and
      /// DisconnectFromHub resets it to null.
      /// </summary>
      private HubConnection HubConnection { get; set; }

      #endregion // Properties

      /// <summary>
      /// Initializes new instance of <see cref="CameraOffloadUpdatesProxy"/>.
      /// </summary>
      /// <param name="ipAddressOrHostName">The IP address or host name of the machine where CameraOffloadService is running. Can not be null or empty.</param>
      /// <param name="portNumber">The port number on which the service is listening for the HTTP requests. Can not be zero.</param>
      public CameraOffloadUpdatesProxy(string ipAddressOrHostName, uint portNumber) {
         ServiceURL = Core.Shared.Utilities.Constants.GetServiceURL(ipAddressOrHostName, portNumber);

         // All access to HubConnection goes through this single dispatcher, which is what keeps
         // connecting and disconnecting from racing with each other.
         Dispatcher = new Dispatcher(CameraOffloadUpdatesProxyDispatcherId, "Dispatcher for CameraOffloadUpdatesProxy");
      }

      #region Events

      /// <summary>
      /// Occurs when the proxy is disconnected from CameraOffloadService. No parameters information is provided.
      /// After the event is occurred user should call <see cref="ICameraOffloadUpdates.SubscribeToAllAcquisitionRuns"/>,
      /// <see cref="ICameraOffloadUpdates.SubscribeToAcquisitionRun"/>, <see cref="ICameraOffloadUpdates.SubscribeToAllCameraOffloadJobs"/> and
      /// <see cref="ICameraOffloadUpdates.SubscribeToCameraOffloadJob"/> to re-subscribe to receive notification updates.
      /// On not thread safe implementations registered components should be switched to UI thread if running in WPF application etc.
      /// </summary>
      public event Action Disconnected;

      /// <summary>
      /// Occurs when the acquisition run has been created in CameraOffloadService.
      /// The actual acquisition run details as well as cookie are provided as tuple.
      /// Client can specify if it wants to receive event for particular or all acquisition runs using <see cref="SubscribeToAllAcquisitionRuns"/> and <see cref="SubscribeToAcquisitionRun"/> methods.
      /// On not thread safe implementations registered components should be switched to UI thread if running in WPF application etc.
      /// </summary>
      public event Action<(string Cookie, AcquisitionRunModel AcquisitionRun)> AcquisitionRunCreated;

      /// <summary>
      /// Occurs when the acquisition run has been updated in CameraOffloadService.
      /// The actual acquisition run details as well as cookie are provided as tuple.
      /// Client can specify if it wants to receive event for particular or all acquisition runs using <see cref="SubscribeToAllAcquisitionRuns"/> and <see cref="SubscribeToAcquisitionRun"/> methods.
      /// On not thread safe implementations registered components should be switched to UI thread if running in WPF application etc.
      /// </summary>
      public event Action<(string Cookie, AcquisitionRunModel AcquisitionRun)> AcquisitionRunUpdated;

      /// <summary>
      /// Occurs when the acquisition run has been removed in CameraOffloadService.
      /// Cookie and acquisition run identifier are provided as tuple.
      /// Client can specify if it wants to receive event for particular or all acquisition runs using <see cref="SubscribeToAllAcquisitionRuns"/> and <see cref="SubscribeToAcquisitionRun"/> methods.
      /// On not thread safe implementations registered components should be switched to UI thread if running in WPF application etc.
      /// </summary>
      public event Action<(string Cookie, string AcquisitionRunId)> AcquisitionRunRemoved;

      /// <summary>
      /// Occurs when the camera offload job has been created in CameraOffloadService.
      /// The actual camera offload job details as well as cookie are provided as tuple.
      /// Client can specify if it wants to receive event for particular or all camera offload jobs using <see cref="SubscribeToAllCameraOffloadJobs"/> and <see cref="SubscribeToCameraOffloadJob"/> methods.
      /// On not thread safe implementations registered components should be switched to UI thread if running in WPF application etc.
      /// </summary>
      public event Action<(string Cookie, CameraOffloadJobModel CameraOffloadJob)> CameraOffloadJobCreated;

      /// <summary>
      /// Occurs when the camera offload job has been updated in CameraOffloadService.
      /// The actual camera offload job details as well as cookie are provided as tuple.
      /// Client can specify if it wants to receive event for particular or all camera offload jobs using <see cref="SubscribeToAllCameraOffloadJobs"/> and <see cref="SubscribeToCameraOffloadJob"/> methods.
      /// On not thread safe implementations registered components should be switched to UI thread if running in WPF application etc.
      /// </summary>
      public event Action<(string Cookie, CameraOffloadJobModel CameraOffloadJob)> CameraOffloadJobUpdated;

      /// <summary>
      /// Occurs when the camera offload job has been removed in CameraOffloadService.
      /// Cookie and camera offload job identifier are provided as tuple.
      /// Client can specify if it wants to receive event for particular or all camera offload jobs using <see cref="SubscribeToAllCameraOffloadJobs"/> and <see cref="SubscribeToCameraOffloadJob"/> methods.
      /// On not thread safe implementations registered components should be switched to UI thread if running in WPF application etc.
      /// </summary>
      public event Action<(string Cookie, string CameraOffloadJobId, string BlobSetId)> CameraOffloadJobRemoved;

      /// <summary>
      /// Occurs when the acquisition file has been registered in CameraOffloadService.
      /// The actual acquisition file details as well as cookie are provided as tuple.
      /// Client can specify if it wants to receive event for particular or all camera offload jobs using <see cref="SubscribeToAllCameraOffloadJobs"/> and <see cref="SubscribeToCameraOffloadJob"/> methods.
      /// On not thread safe implementations registered components should be switched to UI thread if running in WPF application etc.
      /// </summary>
      public event Action<(string Cookie, AcquisitionFileModel AcquisitionFile)> AcquisitionFileRegistered;

      #endregion // Events

      /// <summary>
      /// Provides access to the event handlers dedicated to await for acquisition runs and camera offload job events.
      /// </summary>
      public ICameraOffloadUpdatesEvents Events => this;

      /// <summary>
      /// Gets dispatcher associated with proxy.
      /// </summary>
      private Dispatcher Dispatcher { get; }

      #region Overrides

      /// <summary>
      /// Hub teardown runs on the dispatcher before the dispatcher is disposed; if the order were
      /// reversed, the disconnect could not be scheduled.
      /// </summary>
      protected override void Dispose(bool disposing) {
         if (IsDisposed) {
            return;
         }

         if (disposing) {
            // Send priority makes the disconnect run ahead of any queued notifications, so no hub
            // call is made on a connection that is being disposed.
            Dispatcher.Invoke(DisconnectFromHub, DispatcherPriority.Send);
            Dispatcher.Dispose();
         }

         base.Dispose(disposing);
      }

      #endregion // Overrides

      #region  ICameraOffloadUpdates methods

      /// <summary>
      /// Provides a way for client to receive updates of all acquisition runs received by service.
      /// </summary>
      /// <returns>A value that represents a cookie assigned to particular client.</returns>
      public string SubscribeToAllAcquisitionRuns() {

         // Each subscribe call connects lazily, so the first subscription opens the hub and later
         // calls reuse the connection.
         string cookie = Dispatcher.Invoke(() => {
            try {
               ConnectToHub();
               // The hub call is awaited synchronously on the dispatcher thread, so the caller
               // blocks until the server replies with a cookie.
               var task = HubConnection.InvokeAsync<string>(Interfaces.Constants.SubscribeToAllAcquisitionRuns, CancellationToken.None).GetAwaiter();
               return task.GetResult();
            } catch (Exception exc) {
               // Every failure, including a server error during the call, is reported as a
               // connection failure and keeps the original exception as the inner exception.
               throw new InvalidOperationException($"Can not connect to server via {CameraOffloadUpdatesURL}", exc);
            }
         }, DispatcherPriority.Send);

         return cookie;
      }

      /// <summary>
      /// Provides a possibility for client to receive notifications only about target acquisition run.
      /// </summary>
      /// <param name="acquisitionRunId">The identifier of the acquisition run to be monitored. Can not be null or empty and should have valid GUID format.</param>
      /// <returns>A value that represents a cookie assigned to particular client.</returns>
      public string SubscribeToAcquisitionRun(string acquisitionRunId) {

         string cookie = Dispatcher.Invoke(() => {
            (bool Success, string Cookie, string ErrorMessage) response;
            try {
               ConnectToHub();
               // The server replies with a success flag, a cookie and an error text, so a rejected
               // identifier is reported separately from a transport failure.
               response = HubConnection.InvokeAsync<(bool Success, string Cookie, string ErrorMessage)>(Interfaces.Constants.SubscribeToAcquisitionRun, acquisitionRunId, CancellationToken.None).GetAwaiter().GetResult();
            } catch (Exception exc) {
               throw new InvalidOperationException($"Can not connect to server via {CameraOffloadUpdatesURL}", exc);
            }

            // This check sits outside the try so that a refusal by the server is not reworded as a
            // connection failure.
            if (!response.Success) {
               throw new InvalidOperationException($"Can not subscribe to acquisition run. { response.ErrorMessage}");
            }

            return response.Cookie;
         }, DispatcherPriority.Send);

         return cookie;
      }

      /// <summary>
      /// Provides a way for client to receive updates of all camera offload jobs received by service.
      /// </summary>
      /// <returns>A value that represents a cookie assigned to particular client.</returns>
      public string SubscribeToAllCameraOffloadJobs() {

         string cookie = Dispatcher.Invoke(() => {
            try {
               ConnectToHub();
               // Same flow as subscribing to all acquisition runs, but for the camera offload job
               // subscription.
               var task = HubConnection.InvokeAsync<string>(Interfaces.Constants.SubscribeToAllCameraOffloadJobs, CancellationToken.None).GetAwaiter();
               return task.GetResult();
            } catch (Exception exc) {
               throw new InvalidOperationException($"Can not connect to server via {CameraOffloadUpdatesURL}", exc);
            }
         }, DispatcherPriority.Send);

         return cookie;
      }

      /// <summary>
      /// Provides a possibility for client to receive notifications only about target camera offload job.
      /// </summary>
      /// <param name="cameraOffloadJobId">The identifier of the camera offload job to be monitored. Can not be null or empty and should have valid GUID format.</param>
      /// <returns>A value that represents a cookie assigned to particular client.</returns>
      public string SubscribeToCameraOffloadJob(string cameraOffloadJobId) {

         string cookie = Dispatcher.Invoke(() => {
            (bool Success, string Cookie, string ErrorMessage) response;
            try {
               ConnectToHub();
               // As with acquisition runs, the reply carries a success flag so that an unknown job
               // identifier can be reported with the server's own message.
               response = HubConnection.InvokeAsync<(bool Success, string Cookie, string ErrorMessage)>(Interfaces.Constants.SubscribeToCameraOffloadJob, cameraOffloadJobId, CancellationToken.None).GetAwaiter().GetResult();
            } catch (Exception exc) {
               throw new InvalidOperationException($"Can not connect to server via {CameraOffloadUpdatesURL}", exc);
            }

            // This check sits outside the try so that a refusal keeps its own message instead of
            // the connection-failure message.
            if (!response.Success) {
               throw new InvalidOperationException($"Can not subscribe to camera offload job. { response.ErrorMessage}");
            }

            return response.Cookie;
         }, DispatcherPriority.Send);

         return cookie;
      }

      /// <summary>
      /// Unsubscribes the client from receiving any notification events for acquisition runs and camera offload jobs if these subscriptions were previously requested.
      /// </summary>
      /// <param name="cookie">Cookie obtained in response to one of the following calls <see cref="ICameraOffloadUpdates.SubscribeToAllAcquisitionRuns"/>,
      /// <see cref="ICameraOffloadUpdates.SubscribeToAcquisitionRun"/>, <see cref="ICameraOffloadUpdates.SubscribeToAllCameraOffloadJobs"/>, <see cref="ICameraOffloadUpdates.SubscribeToCameraOffloadJob"/>.</param>
      public void Unsubscribe(string cookie) {

         Dispatcher.Invoke(() => {
            try {
               // Unsubscribing connects first, so calling it after a disconnect opens a new
               // connection just to send the request.
               ConnectToHub();
               HubConnection.InvokeAsync(Interfaces.Constants.Unsubscribe, cookie, CancellationToken.None).GetAwaiter().GetResult();
            } catch (Exception exc) {
               throw new InvalidOperationException($"Can not connect to server via {CameraOffloadUpdatesURL}", exc);
            }
         }, DispatcherPriority.Send);
      }

      #endregion // ICameraOffloadUpdates methods

      #region SignalR connection

      /// <summary>
      /// Must run on the dispatcher thread; it is only called from within Dispatcher.Invoke or from
      /// the closed handler's posted work.
      /// </summary>
      private void ConnectToHub() {
         if (HubConnection != null) {
            return;
         }

         try {
            CameraOffloadUpdatesURL = Interfaces.Constants.GetCameraOffloadUpdatesURL(ServiceURL);
            // Value tuples travel as their fields, so the JSON protocol must include fields (the service does the same).
            HubConnection = new HubConnectionBuilder().WithUrl(CameraOffloadUpdatesURL).AddJsonProtocol(options => options.PayloadSerializerOptions.IncludeFields = true).Build();
            // All handlers are registered before StartAsync, so no notification can arrive without
            // a handler.
            HubConnection.On<(string Cookie, AcquisitionRunModel AcquisitionRun)>(Interfaces.Constants.AcquisitionRunCreated, OnAcquisitionRunCreated);
            HubConnection.On<(string Cookie, AcquisitionRunModel AcquisitionRun)>(Interfaces.Constants.AcquisitionRunUpdated, OnAcquisitionRunUpdated);
            HubConnection.On<(string Cookie, string AcquisitionRunId)>(Interfaces.Constants.AcquisitionRunRemoved, OnAcquisitionRunRemoved);
            HubConnection.On<(string Cookie, CameraOffloadJobModel CameraOffloadJob)>(Interfaces.Constants.CameraOffloadJobCreated, OnCameraOffloadJobCreated);
            HubConnection.On<(string Cookie, CameraOffloadJobModel CameraOffloadJob)>(Interfaces.Constants.CameraOffloadJobUpdated, OnCameraOffloadJobUpdated);
            HubConnection.On<(string Cookie, string CameraOffloadJobId, string BlobSetId)>(Interfaces.Constants.CameraOffloadJobRemoved, OnCameraOffloadJobRemoved);
            HubConnection.On<(string Cookie, AcquisitionFileModel AcquisitionFile)>(Interfaces.Constants.AcquisitionFileRegistered, OnAcquisitionFileRegistered);

            // The closed handler is attached before the start, so a connection that drops right
            // after starting is still reported.
            HubConnection.Closed += OnHubConnectionClosedAsync;

            HubConnection.StartAsync().Wait();
         } catch {
            // A failed start leaves a half-built connection; it is detached and disposed so the
            // next call starts from null and tries again.
            if (HubConnection != null) {
               HubConnection.Closed -= OnHubConnectionClosedAsync;
               HubConnection.DisposeAsync().AsTask().Wait();
            }

            HubConnection = null;
            // The original exception is rethrown, and the public callers wrap it in
            // InvalidOperationException.
            throw;
         }
      }

      private void DisconnectFromHub() {
         if (HubConnection == null) {
            return;
         }

         try {
            // The closed handler is detached before stopping, so a deliberate stop does not raise
            // Disconnected.
            HubConnection.Closed -= OnHubConnectionClosedAsync;
            HubConnection.StopAsync().Wait();
            HubConnection.DisposeAsync().AsTask().Wait();
         } catch {
            // Dispose must not throw.
         }

         // Reset even if stopping failed, so a later subscribe always builds a fresh connection.
         HubConnection = null;
      }

      #endregion //SignalR connection

      /// <summary>
      /// Event that is raised when the SignalR hub connection is terminated, either normally or due to an unrecoverable error
      /// User should try to re-subscribe to receive updates from CameraOffloadService.
      /// </summary>
      /// <param name="exception">The exception received from SignalR hub connection (Can be null for normal termination).</param>
      private Task OnHubConnectionClosedAsync(Exception exception) {
         // Switch execution to dispatcher thread.
         Dispatcher.Post(() => {
            // The dead connection is dropped before Disconnected is raised, so a handler that
            // subscribes again gets a new connection rather than the closed one.
            DisconnectFromHub();
            Disconnected?.Invoke();
         });

         return Task.CompletedTask;
      }

      #region Event handlers

      /// <summary>
      /// Handles acquisition run created events and raises <see cref="AcquisitionRunCreated"/> in dispatcher thread.
      /// </summary>
      /// <param name="args">The event arguments.</param>
      private void OnAcquisitionRunCreated((string Cookie, AcquisitionRunModel AcquisitionRun) args) {
         // SignalR calls this on its own thread; posting moves the event to the dispatcher thread
         // in arrival order without blocking the receive loop.
         Dispatcher.Post(() => {

            AcquisitionRunCreated?.Invoke(args);
         });
      }

      /// <summary>
      /// Handles acquisition run updated events and raises <see cref="AcquisitionRunUpdated"/> in dispatcher thread.
      /// </summary>
      /// <param name="args">The event arguments.</param>
      private void OnAcquisitionRunUpdated((string Cookie, AcquisitionRunModel AcquisitionRun) args) {
         Dispatcher.Post(() => {

            AcquisitionRunUpdated?.Invoke(args);
         });
      }

      /// <summary>
      /// Handles acquisition run removed events and raises <see cref="AcquisitionRunRemoved"/> in dispatcher thread.
      /// </summary>
      /// <param name="args">The event arguments.</param>
      private void OnAcquisitionRunRemoved((string Cookie, string AcquisitionRunId) args) {
         Dispatcher.Post(() => {

            AcquisitionRunRemoved?.Invoke(args);
         });
      }

      /// <summary>
      /// Handles camera offload job created events and raises <see cref="CameraOffloadJobCreated"/> in dispatcher thread.
      /// </summary>
      /// <param name="args">The event arguments.</param>
      private void OnCameraOffloadJobCreated((string Cookie, CameraOffloadJobModel CameraOffloadJob) args) {
         Dispatcher.Post(() => {

            CameraOffloadJobCreated?.Invoke(args);
         });
      }

      /// <summary>
      /// Handles camera offload job updated events and raises <see cref="CameraOffloadJobUpdated"/> in dispatcher thread.
      /// </summary>
      /// <param name="args">The event arguments.</param>
      private void OnCameraOffloadJobUpdated((string Cookie, CameraOffloadJobModel CameraOffloadJob) args) {
         Dispatcher.Post(() => {

            CameraOffloadJobUpdated?.Invoke(args);
         });
      }

      /// <summary>
      /// Handles camera offload job removed events and raises <see cref="CameraOffloadJobRemoved"/> in dispatcher thread.
      /// </summary>
      /// <param name="args">The event arguments.</param>
      private void OnCameraOffloadJobRemoved((string Cookie, string CameraOffloadJobId, string BlobSetId) args) {
         Dispatcher.Post(() => {

            CameraOffloadJobRemoved?.Invoke(args);
         });
      }

      /// <summary>
      /// Handles acquisition file registered events and raises <see cref="AcquisitionFileRegistered"/> in dispatcher thread.
      /// </summary>
      /// <param name="args">The event arguments.</param>
      private void OnAcquisitionFileRegistered((string Cookie, AcquisitionFileModel AcquisitionFile) args) {
         Dispatcher.Post(() => {

            AcquisitionFileRegistered?.Invoke(args);
         });
      }

      #endregion // Event handlers

   }
}
