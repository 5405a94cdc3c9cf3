// Types that 027 (Core.Shared.Utilities) names but does not hold yet; helper `core` brings them into 027.
// Kept here only until branch `core` is merged; then this file goes.
using System;

namespace Core.Shared.Utilities.Interfaces.Dispose
{
    public interface IDisposeStack : IDisposable
    {
        T Push<T>(T disposable) where T : class, IDisposable;
        void DisposeItem(IDisposable disposable);
    }
}

namespace Core.Shared.Utilities.Interfaces.Dispatcher
{
    public enum DispatcherPriority
    {
        INTERNAL_BATCH_PROCESSING,
        Low,
        Normal,
        Medium,
        High
    }

    public interface IDispatcher
    {
        string Name { get; }
        int ThreadId { get; }
        void Post(Action action, DispatcherPriority priority = DispatcherPriority.Normal);
        void Invoke(Action action, DispatcherPriority priority = DispatcherPriority.Normal);
        T Invoke<T>(Func<T> function, DispatcherPriority priority = DispatcherPriority.Normal);
    }
}
