/*
 * Starts camera offload jobs and returns a Task per job that finishes when the service reports the
 * job completed (result), removed (canceled) or when scheduling fails (exception). Start requests,
 * service event handlers and Refresh all hand their work to a private Dispatcher, so the
 * pending-job table and subscription state change on that dispatcher rather than on the caller's
 * or the event source's thread. A subscription cookie tags live events, and a Disconnected event
 * clears it and sets ReconnectRequired. The next Refresh or job start then resubscribes and
 * re-reads every pending job by id, because events sent while disconnected were never seen.
 */
using CameraOffloadService.Interfaces;
using CameraOffloadService.Interfaces.CameraOffloadJob;
using CameraOffloadService.Interfaces.Proxies;
using Core.Shared.Utilities.Dispatcher;
using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.Extensions;
using Core.Shared.Utilities.Formatters;
using Core.Shared.Utilities.Interfaces.Dispatcher;
using Core.Shared.Utilities.Interfaces.Logging;
using Core.Shared.Utilities.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace CameraOffloadService.Proxies.Helpers
{
    // Groups easy-to-use methods for Camera Offload.
    // Requirements to have a correct administration:
    //  - accept these events only in from a single-thread
    // The scheduler will listen to updates for its jobs, and report their end using a task.
    // If during a session, that this object is not updated, it will get updates for all jobs on restart.
    public sealed class CameraOffloadJobScheduler : DisposableObjectBase, ICameraOffloadJobScheduler
    {
        private const string DispatcherId = "CameraOffloadJobSchedulerDispatcher";

        /// <summary>
        /// Used for the job calls: start, read a job by id.
        /// </summary>
        private ICameraOffload CameraOffload { get; }
        /// <summary>
        /// Source of the created, updated, removed and disconnected events; the subscription it
        /// returns yields the cookie that events are matched against.
        /// </summary>
        private ICameraOffloadUpdates CameraOffloadUpdates { get; }
        private ILogMessage Log { get; }
        private Dispatcher Dispatcher { get; }
        /// <summary>
        /// Job id to the completion source handed out for it; an entry exists only while a job is
        /// waited on and is removed when its task is completed or canceled.
        /// </summary>
        private Dictionary<string, TaskCompletionSource<CameraOffloadJobModel>> PendingOffloadJobs { get; } = new Dictionary<string, TaskCompletionSource<CameraOffloadJobModel>>();
        /// <summary>
        /// Empty or null means not subscribed; SubscribeToEvents skips work while it holds a value,
        /// so it is set at most once per connection.
        /// </summary>
        private string SubscriptionCookie { get; set; }
        /// <summary>
        /// Set by a disconnect so that the next successful subscription also re-reads all pending
        /// jobs.
        /// </summary>
        private bool ReconnectRequired { get; set; }

        public CameraOffloadJobScheduler(ICameraOffload cameraOffload, ICameraOffloadUpdates cameraOffloadUpdates, ILogMessage log = null)
        {
            CameraOffload = cameraOffload;
            CameraOffloadUpdates = cameraOffloadUpdates;
            Log = log ?? new NoLogMessage();
            Dispatcher = new Dispatcher(DispatcherId, "Dispatcher for ScheduleAndMonitorOffloadJob");

            // Created and updated share one handler, because both carry the full job model and are
            // judged only by IsCompleted.
            CameraOffloadUpdates.Events.CameraOffloadJobCreated += OnCameraOffloadJobUpdated;
            CameraOffloadUpdates.Events.CameraOffloadJobUpdated += OnCameraOffloadJobUpdated;
            CameraOffloadUpdates.Events.CameraOffloadJobRemoved += OnCameraOffloadJobRemoved;
            CameraOffloadUpdates.Events.Disconnected += OnDisconnected;
        }

        protected override void Dispose(bool disposing)
        {
            if (IsDisposed)
            {
                return;
            }

            if (disposing)
            {
                UnsubscribeFromEvents();
                CameraOffloadUpdates.Events.CameraOffloadJobCreated -= OnCameraOffloadJobUpdated;
                CameraOffloadUpdates.Events.CameraOffloadJobUpdated -= OnCameraOffloadJobUpdated;
                CameraOffloadUpdates.Events.CameraOffloadJobRemoved -= OnCameraOffloadJobRemoved;
                CameraOffloadUpdates.Events.Disconnected -= OnDisconnected;

                // Pending tasks are canceled on the dispatcher, so this cannot interleave with a
                // handler that is completing the same entry.
                Dispatcher.Invoke(() =>
                {
                    foreach (var taskCompletionSource in PendingOffloadJobs.Values)
                    {
                        // Cancel jobs to parties who have been waiting for them
                        taskCompletionSource.SetCanceled();
                    }

                    // Jobs previously scheduled and still in progress are not tracked anymore
                    PendingOffloadJobs.Clear();
                });

                Dispatcher.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// With blockUntilScheduled the scheduling call runs inside Dispatcher.Invoke and the Task
        /// it builds is returned; otherwise the work is queued with PostAsync. retryTimeout left at
        /// default disables retries, and taskCompletedWhenScheduled ends the task as soon as the
        /// job exists instead of when it completes.
        /// </summary>
        public Task<CameraOffloadJobModel> StartCameraOffloadJobAsync(StartCameraOffloadJobParameters startCameraOffloadJobParameters, bool blockUntilScheduled = false, TimeSpan retryTimeout = default(TimeSpan), bool taskCompletedWhenScheduled = false)
        {
            if (blockUntilScheduled)
            {
                return StartCameraOffloadJobAndDecoupleAfterScheduled(startCameraOffloadJobParameters, retryTimeout, taskCompletedWhenScheduled);
            }

            return StartCameraOffloadDecoupled(startCameraOffloadJobParameters, retryTimeout, taskCompletedWhenScheduled);
        }

        public void Refresh()
        {
            Dispatcher.Post(() =>
            {
                if (IsDisposed)
                {
                    return;
                }

                // After a disconnect, subscribing again also runs the resync itself; when still
                // connected, only the pending jobs are re-read.
                if (ReconnectRequired)
                {
                    SubscribeToEvents();
                }
                else
                {
                    SynchronizeAfterReconnect();
                }
            });
        }

        // Start a Camera Offload Job, and block until it is scheduled by Camera Offload Service
        private Task<CameraOffloadJobModel> StartCameraOffloadJobAndDecoupleAfterScheduled(StartCameraOffloadJobParameters startCameraOffloadJobParameters, TimeSpan retryTimeout, bool completeWhenScheduled)
        {
            return Dispatcher.Invoke(() =>
            {
                // StartCameraOffloadJob can block...
                var (cameraOffloadJobModel, exception) = StartCameraOffloadJob(startCameraOffloadJobParameters, retryTimeout);

                var taskCompletionSource = new TaskCompletionSource<CameraOffloadJobModel>();
                UpdateOffloadJobAdministration(taskCompletionSource, completeWhenScheduled, cameraOffloadJobModel, exception);

                return taskCompletionSource.Task;
            });
        }

        private Task<CameraOffloadJobModel> StartCameraOffloadDecoupled(StartCameraOffloadJobParameters startCameraOffloadJobParameters, TimeSpan retryTimeout, bool completeWhenScheduled)
        {
            return Dispatcher.PostAsync<CameraOffloadJobModel>(taskCompletionSource =>
            {
                // Work queued before disposal can still run, so its task is canceled instead of
                // starting a job nobody tracks.
                if (IsDisposed)
                {
                    taskCompletionSource.SetCanceled();
                    return;
                }

                // StartCameraOffloadJob can block...
                var (cameraOffloadJobModel, exception) = StartCameraOffloadJob(startCameraOffloadJobParameters, retryTimeout);

                UpdateOffloadJobAdministration(taskCompletionSource, completeWhenScheduled, cameraOffloadJobModel, exception);
            });
        }

        /// <summary>
        /// Returns either the model of the started job or the exception that ended the attempts,
        /// never both. Only failures whose message contains "ServiceUnavailable" are retried, every
        /// 500 ms, while the elapsed time is below retryTimeout. With 2 s and instant failures,
        /// attempts run at about 0, 0.5, 1.0, 1.5 and 2.0 s, and the last failure is returned.
        /// </summary>
        private (CameraOffloadJobModel cameraOffloadJobModel, Exception exception) StartCameraOffloadJob(StartCameraOffloadJobParameters startCameraOffloadJobParameters, TimeSpan retryTimeout)
        {
            var retryTimeCap = TimeSpan.FromMilliseconds(500);
            var timer = Stopwatch.StartNew();

            while (true)
            {
                try
                {
                    // First, as we receive a cookie, we can subscribe once to receive future updates
                    SubscribeToEvents();

                    // The service returns the parameters with the job id filled in, and that id is
                    // used to read back the full model.
                    startCameraOffloadJobParameters = CameraOffload.StartCameraOffloadJob(startCameraOffloadJobParameters);

                    return (cameraOffloadJobModel: CameraOffload.GetCameraOffloadJob(startCameraOffloadJobParameters.CameraOffloadJobId), null);
                }
                catch (Exception ex)
                {
                    if (ex.Message.Contains("ServiceUnavailable") && retryTimeout != default && timer.Elapsed < retryTimeout)
                    {
                        // If the service starts or restarts, the job must be scheduled again
                        Log.Error($"Can not schedule a new Camera Offload Job, retrying in {TimeSpanFormatter.Format(retryTimeCap)}.{Environment.NewLine}{ex}");
                        // The dispatcher thread is held for the wait, so other queued work,
                        // including event handling, waits behind the retry.
                        Task.Delay(TimeSpan.FromMilliseconds(500)).Wait();
                    }
                    else
                    {
                        Log.Error($"Can not schedule a new Camera Offload Job.{Environment.NewLine}{ex}");
                        return (cameraOffloadJobModel: default, ex);
                    }
                }
            }
        }

        /// <summary>
        /// Decides the task's fate. With no model the task faults at once, and with
        /// completeWhenScheduled it gets the scheduled model at once. Otherwise it is parked under
        /// the job id until an event or a resync settles it. Dictionary.Add throws if the same job
        /// id is already pending.
        /// </summary>
        private void UpdateOffloadJobAdministration(TaskCompletionSource<CameraOffloadJobModel> taskCompletionSource, bool completeWhenScheduled, CameraOffloadJobModel cameraOffloadJobModel, Exception exception)
        {
            if (cameraOffloadJobModel == null)
            {
                taskCompletionSource.SetException(exception ?? new InvalidOperationException("Can not start Camera Offload Job"));
                return;
            }

            if (completeWhenScheduled)
            {
                taskCompletionSource.SetResult(cameraOffloadJobModel);
                return;
            }

            PendingOffloadJobs.Add(cameraOffloadJobModel.CameraOffloadJobId, taskCompletionSource);
        }

        private void SubscribeToEvents()
        {
            // A non-empty cookie means the current connection is already subscribed.
            if (!string.IsNullOrEmpty(SubscriptionCookie))
            {
                return;
            }

            try
            {
                // A failure here is logged and swallowed, so a job start continues without live
                // updates; the cookie stays empty and the next call tries again.
                SubscriptionCookie = CameraOffloadUpdates.SubscribeToAllCameraOffloadJobs();

                // We are re-connected, and previoulsy subscribed: we might have missed events, thus forcing a synchronization
                if (ReconnectRequired)
                {
                    ReconnectRequired = false;
                    SynchronizeAfterReconnect();
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Cannot subscribe to events from Camera Offload Service.{Environment.NewLine}{ex}");
            }
        }

        private void UnsubscribeFromEvents()
        {
            if (string.IsNullOrEmpty(SubscriptionCookie))
            {
                return;
            }

            try
            {
                CameraOffloadUpdates.Unsubscribe(SubscriptionCookie);
            }
            catch (Exception ex)
            {
                Log.Warning($"Cannot unsubscribe from Camera Offload Service events.{Environment.NewLine}{ex}");
            }

            // Cleared even when unsubscribing threw, so the object no longer treats itself as
            // subscribed.
            SubscriptionCookie = string.Empty;
        }

        private void SynchronizeAfterReconnect()
        {
            // Check if jobs are still scheduled
            foreach (var offloadJobId in PendingOffloadJobs.Keys.ToList())
            {
                try
                {
                    var cameraOffloadJobModel = CameraOffload.GetCameraOffloadJob(offloadJobId);

                    // The current cookie is passed so that the handler's cookie check accepts
                    // these locally built updates.
                    HandleCameraOffloadJobUpdated((SubscriptionCookie, cameraOffloadJobModel));
                }
                catch (Exception ex)
                {
                    Log.Error($"Cannot retrieve Camera Offload Job details for {offloadJobId}, considering it removed.{Environment.NewLine}{ex}");
                    // A job that cannot be read is treated like a removal, which cancels its task.
                    HandleCameraOffloadJobRemoved((SubscriptionCookie, offloadJobId, string.Empty));
                }
            }
        }

        private void OnCameraOffloadJobUpdated((string subscriptionCookie, CameraOffloadJobModel cameraOffloadJobModel) args)
        {
            Dispatcher.Post(() =>
            {
                HandleCameraOffloadJobUpdated(args);
            });
        }

        private void HandleCameraOffloadJobUpdated((string subscriptionCookie, CameraOffloadJobModel cameraOffloadJobModel) args)
        {
            if (IsDisposed)
            {
                return;
            }

            // Drops events tagged with any other cookie, including events still queued from a
            // subscription cleared by a disconnect.
            if (args.subscriptionCookie != SubscriptionCookie)
            {
                return;
            }

            // Some else's job
            if (!PendingOffloadJobs.ContainsKey(args.cameraOffloadJobModel.CameraOffloadJobId))
            {
                return;
            }

            // Not yet done
            if (!args.cameraOffloadJobModel.IsCompleted)
            {
                return;
            }

            // The task is completed before the entry is removed, so a continuation that runs
            // inline still finds this job listed as pending.
            PendingOffloadJobs[args.cameraOffloadJobModel.CameraOffloadJobId].SetResult(args.cameraOffloadJobModel);
            PendingOffloadJobs.Remove(args.cameraOffloadJobModel.CameraOffloadJobId);
        }

        private void OnCameraOffloadJobRemoved((string subscriptionCookie, string cameraOffloadJobId, string blobSetId) args)
        {
            Dispatcher.Post(() =>
            {
                HandleCameraOffloadJobRemoved(args);
            });
        }

        /// <summary>
        /// Removal cancels the waiting task rather than faulting it; blobSetId is not used.
        /// </summary>
        private void HandleCameraOffloadJobRemoved((string subscriptionCookie, string cameraOffloadJobId, string blobSetId) args)
        {
            if (IsDisposed)
            {
                return;
            }

            if (args.subscriptionCookie != SubscriptionCookie)
            {
                return;
            }

            // Some else's job
            if (!PendingOffloadJobs.ContainsKey(args.cameraOffloadJobId))
            {
                return;
            }

            PendingOffloadJobs[args.cameraOffloadJobId].SetCanceled();
            PendingOffloadJobs.Remove(args.cameraOffloadJobId);
        }

        private void OnDisconnected()
        {
            Dispatcher.Post(HandleDisconnected);
        }

        private void HandleDisconnected()
        {
            if (IsDisposed)
            {
                return;
            }

            // Emptying the cookie lets SubscribeToEvents run again and makes the handlers ignore
            // events carrying the old cookie.
            SubscriptionCookie = string.Empty;
            ReconnectRequired = true;
        }
    }
}
