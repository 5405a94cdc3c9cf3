using System;
using System.ComponentModel;
using System.Configuration;
using System.Globalization;
using System.Threading;
using Rendario.Applications.Functions.Autofunctions;

namespace Rendario.Applications.AutoTools.BusinessLogic
{
    /// <summary>
    /// Receives the progress of a running task, from 0 to 1.
    /// </summary>
    public delegate void ProgressUpdateDelegate(double progress);

    /// <summary>
    /// Receives a message of a running task.
    /// </summary>
    public delegate void ShowMessageDelegate(string message);

    /// <summary>
    /// Reads the stored settings of one task from the application settings, where each is kept
    /// under the key "settingsPath/name". A setting that is not stored, or cannot be read as the
    /// type of its default, gives the default.
    /// </summary>
    public class TaskSettingsRetriever
    {
        private readonly string settingsPath;

        public TaskSettingsRetriever(string settingsPath)
        {
            this.settingsPath = settingsPath;
        }

        public T RetrieveSetting<T>(string name, T defaultValue)
        {
            var stored = ConfigurationManager.AppSettings[settingsPath + "/" + name];
            if (string.IsNullOrEmpty(stored))
            {
                return defaultValue;
            }

            try
            {
                return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromString(null, CultureInfo.InvariantCulture, stored);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        public MeasureShiftSettings RetrieveMeasureShiftSettings()
        {
            var defaults = new MeasureShiftSettings();
            return new MeasureShiftSettings
            {
                ApplyWindow = RetrieveSetting("MeasureShift/ApplyWindow", defaults.ApplyWindow),
                MaximumShiftFraction = RetrieveSetting("MeasureShift/MaximumShiftFraction", defaults.MaximumShiftFraction)
            };
        }
    }

    /// <summary>
    /// Raised inside a task when it was asked to abort; the task ends with it.
    /// </summary>
    public class TaskAbortedException : OperationCanceledException
    {
        public TaskAbortedException() : base("The task was aborted.")
        {
        }
    }

    /// <summary>
    /// A task an autofunction runs: it reports progress and messages through its events and can be
    /// asked to abort, which it does at its next step.
    /// </summary>
    public abstract class AutoFunctionTask
    {
        private volatile bool abortRequested;

        public event ProgressUpdateDelegate ProgressChanged;

        public event ShowMessageDelegate Message;

        public event ShowMessageDelegate Notification;

        public event ShowMessageDelegate Error;

        public MeasureShiftSettings MeasureShiftSettings { get; set; } = new MeasureShiftSettings();

        public int MaximumIterations { get; set; } = 5;

        /// <summary>
        /// Runs the task to its end on the calling thread. It throws TaskAbortedException when
        /// aborted and any other exception when it fails.
        /// </summary>
        public void Run()
        {
            Execute();
        }

        /// <summary>
        /// Clears an abort request of an earlier run, before the task is started again.
        /// </summary>
        public void ClearAbortRequest()
        {
            abortRequested = false;
        }

        public void Abort()
        {
            abortRequested = true;
        }

        protected abstract void Execute();

        protected void ThrowIfAbortRequested()
        {
            if (abortRequested)
            {
                throw new TaskAbortedException();
            }
        }

        protected void ReportProgress(double progress) => ProgressChanged?.Invoke(progress);

        protected void ReportMessage(string message) => Message?.Invoke(message);

        protected void ReportNotification(string message) => Notification?.Invoke(message);

        protected void ReportError(string message) => Error?.Invoke(message);
    }

    /// <summary>
    /// Runs one task on a worker thread and reports its start and its end: Succeeded, Stopped
    /// (aborted) or Failed with the reason.
    /// </summary>
    public abstract class AutoFunctionBase
    {
        private readonly ProgressUpdateDelegate onProgress;
        private readonly ShowMessageDelegate onMessage;
        private readonly ShowMessageDelegate onNotification;
        private readonly ShowMessageDelegate onError;
        private Thread thread;

        protected AutoFunctionBase(ProgressUpdateDelegate onProgress, ShowMessageDelegate onMessage, ShowMessageDelegate onNotificationDelegate, ShowMessageDelegate onErrorDelegate)
        {
            this.onProgress = onProgress;
            this.onMessage = onMessage;
            this.onNotification = onNotificationDelegate;
            this.onError = onErrorDelegate;
        }

        public event EventHandler<EventArgs> Started;

        public event EventHandler<EventArgs> Stopped;

        public event EventHandler<EventArgs<string>> Failed;

        public event EventHandler<EventArgs> Succeeded;

        public AutofunctionId Id { get; protected set; }

        protected AutoFunctionTask Task { get; set; }

        /// <summary>
        /// Passes the task's progress and messages on to the delegates given at construction.
        /// </summary>
        protected void SubscribeFeedbackEvents()
        {
            if (onProgress != null)
            {
                Task.ProgressChanged += onProgress;
            }

            if (onMessage != null)
            {
                Task.Message += onMessage;
            }

            if (onNotification != null)
            {
                Task.Notification += onNotification;
            }

            if (onError != null)
            {
                Task.Error += onError;
            }
        }

        /// <summary>
        /// Raises Started and runs the task on a worker thread.
        /// </summary>
        public virtual void Start()
        {
            Task.ClearAbortRequest();
            Started?.Invoke(this, EventArgs.Empty);

            thread = new Thread(RunTask) { IsBackground = true, Name = Id.ToString() };
            thread.Start();
        }

        /// <summary>
        /// Asks the running task to abort; Stopped is raised when it has.
        /// </summary>
        public void Stop()
        {
            Task?.Abort();
        }

        private void RunTask()
        {
            try
            {
                Task.Run();
            }
            catch (TaskAbortedException)
            {
                Stopped?.Invoke(this, EventArgs.Empty);
                return;
            }
            catch (Exception e)
            {
                onError?.Invoke(e.Message);
                Failed?.Invoke(this, new EventArgs<string>(e.Message));
                return;
            }

            Succeeded?.Invoke(this, EventArgs.Empty);
        }
    }
}
