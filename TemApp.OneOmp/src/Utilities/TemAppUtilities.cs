// The TemApp utility classes, in the Core.Shared.Utilities namespaces: disposable wrappers, COM and generic extensions,
// retry, cacheable and initializable models, events, the thread dispatcher and the assembly resolver.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.Interfaces;
using Core.Shared.Utilities.Interfaces.Dispatcher;
using Core.Shared.Utilities.Interfaces.Dispose;

namespace Core.Shared.Utilities.Interfaces
{
    /// <summary>A disposable wrapper around an object that is released when the wrapper is disposed.</summary>
    public interface IDisposable<out T> : System.IDisposable
    {
        T Object { get; }
    }

    /// <summary>A disposable wrapper shared by several users; the object is released when the last share is disposed.</summary>
    public interface ISharedDisposable<T> : IDisposable<T>
    {
        event Action<ISharedDisposable<T>> Disposed;
        bool IsDisposed { get; }
        void AddMe();
    }

}

namespace Core.Shared.Utilities.Dispose
{
    /// <summary>Wraps an object and an action that releases it.</summary>
    public class Disposable<T> : DisposableObjectBase, IDisposable<T>
    {
        private readonly Action<T> release;

        public Disposable(T obj, Action<T> release)
        {
            Object = obj;
            this.release = release;
        }

        public T Object { get; }

        protected override void Dispose(bool disposing)
        {
            if (IsDisposed) return;
            if (disposing) release?.Invoke(Object);
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// One disposable object shared by several users: each user that takes it calls AddMe, each Dispose gives one
    /// back, and the object is disposed with the last one (or at once by ForceDispose).
    /// </summary>
    public class SharedDisposable<T> : ISharedDisposable<T>
    {
        private readonly IDisposable<T> inner;
        private int count = 1;

        public SharedDisposable(IDisposable<T> inner)
        {
            this.inner = inner;
        }

        public event Action<ISharedDisposable<T>> Disposed;

        public T Object => inner.Object;

        public bool IsDisposed { get; private set; }

        public void AddMe()
        {
            lock (inner)
            {
                if (IsDisposed) throw new ObjectDisposedException(typeof(T).Name);
                count++;
            }
        }

        public void Dispose()
        {
            lock (inner)
            {
                if (IsDisposed || --count > 0) return;
            }
            ForceDispose();
        }

        public void ForceDispose()
        {
            lock (inner)
            {
                if (IsDisposed) return;
                IsDisposed = true;
                count = 0;
            }
            inner.Dispose();
            Disposed?.Invoke(this);
        }
    }

    /// <summary>Keeps the creation stack traces of live disposables when asked, for a report at shutdown.</summary>
    public static class AllDisposables
    {
        private static readonly ConcurrentDictionary<object, string> Live = new ConcurrentDictionary<object, string>();

        public static bool RememberStackTraces { get; set; }

        public static void Remember(object disposable)
        {
            if (RememberStackTraces) Live[disposable] = Environment.StackTrace;
        }

        public static void Forget(object disposable) => Live.TryRemove(disposable, out _);

        public static void ShowStackTraces()
        {
            foreach (var item in Live)
                Trace.WriteLine($"Not disposed: {item.Key.GetType().FullName}{Environment.NewLine}{item.Value}");
        }
    }

    public static class DisposeStackExtensions
    {
        /// <summary>Disposes the item through the stack, swallowing errors; returns whether it went without error.</summary>
        public static bool TryDispose(this IDisposeStack disposeStack, object item)
        {
            if (!(item is System.IDisposable disposable))
            {
                return true;
            }
            try
            {
                disposeStack.DisposeItem(disposable);
                return true;
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.ToString());
                return false;
            }
        }
    }
}

namespace Core.Shared.Utilities.Extensions
{
    public static class COMUtils
    {
        public static T As<T>(this object instance) where T : class => instance as T;

        public static TResult Let<T, TResult>(this T instance, Func<T, TResult> function) => function(instance);

        public static T ThrowWhenNull<T>(this T instance, string name)
        {
            if (instance == null) throw new ArgumentNullException(name);
            return instance;
        }

        public static T ThrowWhenNull<T>(object instance, string name) where T : class
            => (instance as T).ThrowWhenNull(name);

        public static T ThrowWhenOutOfRange<T>(this T value, T min, T max, string name) where T : IComparable<T>
        {
            if (value.CompareTo(min) < 0 || value.CompareTo(max) > 0) throw new ArgumentOutOfRangeException(name, value, $"Allowed range is [{min}, {max}].");
            return value;
        }

        public static T ThrowWhenUnknownOrOutOfRange<T>(this T value, string name) where T : struct, Enum
        {
            if (!Enum.IsDefined(typeof(T), value) || Convert.ToInt32(value) == 0 && Enum.GetName(typeof(T), value) == "Unknown")
                throw new ArgumentOutOfRangeException(name, value, "Unknown or out of range.");
            return value;
        }

        public static void ReleaseComObject(this object instance) => instance.ReleaseCOMInstance();

        /// <summary>Releases a COM object; an object that is not a COM object is left to the collector.</summary>
        public static void ReleaseCOMInstance(this object instance)
        {
            if (instance != null && Marshal.IsComObject(instance)) Marshal.ReleaseComObject(instance);
        }

        public static TResult ReleaseCOMInstance<T, TResult>(this T instance, Func<T, TResult> function, bool releaseCOMInstance = true)
        {
            try
            {
                return function(instance);
            }
            finally
            {
                if (releaseCOMInstance) instance.ReleaseCOMInstance();
            }
        }

        public static IDisposable<TCom> ToDisposableCOMInstance<TSource, TCom>(this TSource source, Func<TSource, TCom> create)
            => new Disposable<TCom>(create(source), x => x.ReleaseCOMInstance());

        public static IDisposable<T> ToDisposable<T>(this T instance)
            => new Disposable<T>(instance, x => (x as System.IDisposable)?.Dispose());

        public static ISharedDisposable<T> ToSharedDisposable<T>(this IDisposable<T> disposable)
            => new SharedDisposable<T>(disposable);

        /// <summary>
        /// Runs a call on a device object. A failure is first offered to handleException (true: handled, the
        /// default value is returned); otherwise it is thrown as exCatchType (when given and not already of that
        /// type), with the message from exCatchMessageGenerator and the failure as inner exception.
        /// </summary>
        public static T Try<T>(Func<T> function, Type exCatchType = null, Func<Exception, string> exCatchMessageGenerator = null, Func<Exception, bool> handleException = null)
        {
            try
            {
                return function();
            }
            catch (Exception e)
            {
                if (handleException != null && handleException(e)) return default(T);
                if (exCatchType == null || exCatchType.IsInstanceOfType(e)) throw;
                var message = exCatchMessageGenerator?.Invoke(e) ?? e.Message;
                throw (Exception)Activator.CreateInstance(exCatchType, message, e);
            }
        }

        public static void Try(Action action, Type exCatchType = null, Func<Exception, string> exCatchMessageGenerator = null, Func<Exception, bool> handleException = null)
            => Try<object>(() => { action(); return null; }, exCatchType, exCatchMessageGenerator, handleException);

        /// <summary>As Try, and afterwards (also after a failure, when runFinally is set) runs finallyAction.</summary>
        public static void Try(Action action, Type exCatchType, Func<Exception, string> exCatchMessageGenerator, Func<Exception, bool> handleException, bool runFinally, Action finallyAction)
        {
            var succeeded = false;
            try
            {
                Try(action, exCatchType, exCatchMessageGenerator, handleException);
                succeeded = true;
            }
            finally
            {
                if (succeeded || runFinally) finallyAction?.Invoke();
            }
        }
    }
}

namespace Core.Shared.Utilities.Tasks
{
    public static class Retry
    {
        /// <summary>Calls the predicate every interval until it is true or the timeout passes; returns its last result.</summary>
        public static bool RetryUntil<TContainer>(TContainer container, Func<TContainer, bool> predicate, TimeSpan timeout, TimeSpan interval)
        {
            var watch = Stopwatch.StartNew();
            while (true)
            {
                if (predicate(container)) return true;
                if (watch.Elapsed > timeout) return false;
                Thread.Sleep(interval);
            }
        }
    }
}

namespace Core.Shared.Utilities.Extensions
{
    public static class GenericsUtils
    {
        /// <summary>The instance as <typeparamref name="T"/>; throws ArgumentNullException naming it when it is null (or not a <typeparamref name="T"/>).</summary>
        public static T ThrowWhenNull<T>(T instance, string name) where T : class
            => instance ?? throw new ArgumentNullException(name);
    }

    public static class EnumerableExtensions
    {
        public static IList<T> ToReadOnlyCopy<T>(this IEnumerable<T> source) => source.ToList().AsReadOnly();
    }
}

namespace Core.Shared.Utilities.Generics
{
    using System;
    using System.Linq;

    public static class EnumDescriptionExtensions
    {
        /// <summary>The text of the Description attribute of an enumeration member; the member name without one.</summary>
        public static string ToDescriptionString(this Enum value)
            => (value.GetType().GetField(value.ToString())?.GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), false)
                    .FirstOrDefault() as System.ComponentModel.DescriptionAttribute)?.Description ?? value.ToString();
    }
}

namespace Core.Shared.Utilities.Models
{
    /// <summary>A disposable model that builds each cached property once, on first access.</summary>
    public abstract class CacheableModel : DisposableObjectBase
    {
        private readonly Dictionary<string, object> cache = new Dictionary<string, object>();

        protected CacheableModel() { }

        protected CacheableModel(IDisposeStack disposeStack) : base(disposeStack) { }

        protected T CacheProperty<T>(Func<T> create, [CallerMemberName] string name = null)
        {
            lock (cache)
            {
                if (!cache.TryGetValue(name, out var value))
                {
                    value = create();
                    cache[name] = value;
                }
                return (T)value;
            }
        }

        protected bool IsCached(string name)
        {
            lock (cache) return cache.ContainsKey(name);
        }

        protected void InvalidateCacheProperty(string name)
        {
            lock (cache)
            {
                if (cache.TryGetValue(name, out var value))
                {
                    cache.Remove(name);
                    (value as IDisposable)?.Dispose();
                }
            }
        }

        protected void ClearCache()
        {
            lock (cache) cache.Clear();
        }
    }

    /// <summary>A model whose values are read once by Initialize, on the first access through EnsureInitialized.</summary>
    public abstract class InitializableModel
    {
        private readonly object sync = new object();
        private bool initialized;

        protected abstract void Initialize();

        private void InitializeOnce()
        {
            lock (sync)
            {
                if (initialized) return;
                Initialize();
                initialized = true;
            }
        }

        protected T EnsureInitialized<T>(Func<T> get)
        {
            InitializeOnce();
            return get();
        }

        protected void EnsureInitialized(Action action)
        {
            InitializeOnce();
            action();
        }
    }
}

namespace Core.Shared.Utilities.Events
{
    /// <summary>A named event whose handlers are kept in a list and raised through a dispatcher.</summary>
    public sealed class Event<T>
    {
        private readonly List<EventHandler<Rendario.EventArgs<T>>> handlers = new List<EventHandler<Rendario.EventArgs<T>>>();

        public Event(string name) { Name = name; }

        public string Name { get; }

        public static implicit operator Event<T>(string name) => new Event<T>(name);

        /// <summary>Raised with the new number of handlers after one is added or removed.</summary>
        public event Action<int> HandlersCountChanged;

        public void Add(EventHandler<Rendario.EventArgs<T>> handler)
        {
            int count;
            lock (handlers) { handlers.Add(handler); count = handlers.Count; }
            HandlersCountChanged?.Invoke(count);
        }

        public void Remove(EventHandler<Rendario.EventArgs<T>> handler)
        {
            int count;
            lock (handlers) { handlers.Remove(handler); count = handlers.Count; }
            HandlersCountChanged?.Invoke(count);
        }

        public void Invoke(object sender, T value)
        {
            EventHandler<Rendario.EventArgs<T>>[] copy;
            lock (handlers) copy = handlers.ToArray();
            foreach (var handler in copy) handler(sender, new Rendario.EventArgs<T>(value));
        }
    }

    public static class EventDispatcherExtensions
    {
        public static void Raise<T>(this IDispatcher dispatcher, Event<T> e, T value, object sender = null)
            => dispatcher.Post(() => e.Invoke(sender, value));
    }
}

namespace Core.Shared.Utilities.Dispatchers
{
    /// <summary>A thread dispatcher: a worker thread (in the given apartment) that runs posted and invoked actions
    /// one after the other, highest priority first.</summary>
    public sealed class Dispatcher : DisposableObjectBase, IDispatcher
    {
        private readonly List<(DispatcherPriority Priority, Action Action)> queue = new List<(DispatcherPriority, Action)>();
        private readonly Thread thread;
        private bool stopping;

        public Dispatcher(IDisposeStack disposeStack, string name, string description, ApartmentState apartmentState) : base(disposeStack)
        {
            Name = name;
            Description = description;
            thread = new Thread(Run) { Name = name, IsBackground = true };
            try { thread.SetApartmentState(apartmentState); } catch (PlatformNotSupportedException) { }
            thread.Start();
            ThreadId = thread.ManagedThreadId;
        }

        public string Name { get; }
        public string Description { get; }
        public int ThreadId { get; }

        private void Run()
        {
            while (true)
            {
                Action next;
                lock (queue)
                {
                    while (queue.Count == 0 && !stopping) Monitor.Wait(queue);
                    if (queue.Count == 0) return;
                    var item = queue.OrderByDescending(x => x.Priority).First();
                    queue.Remove(item);
                    next = item.Action;
                }
                try { next(); }
                catch (Exception e) { Trace.WriteLine($"{Name}: {e}"); }
            }
        }

        public void Post(Action action, DispatcherPriority priority = DispatcherPriority.Normal, string context = null)
        {
            lock (queue)
            {
                queue.Add((priority, action));
                Monitor.PulseAll(queue);
            }
        }

        public void Invoke(Action action, DispatcherPriority priority = DispatcherPriority.Normal)
            => Invoke<object>(() => { action(); return null; }, priority);

        public T Invoke<T>(Func<T> function, DispatcherPriority priority = DispatcherPriority.Normal)
        {
            if (Thread.CurrentThread.ManagedThreadId == ThreadId) return function();
            T result = default(T);
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Post(() =>
                {
                    try { result = function(); }
                    catch (Exception e) { error = e; }
                    finally { done.Set(); }
                }, priority);
                done.Wait();
            }
            if (error != null) throw new TargetInvocationException(error);
            return result;
        }

        protected override void Dispose(bool disposing)
        {
            if (IsDisposed) return;
            lock (queue)
            {
                stopping = true;
                Monitor.PulseAll(queue);
            }
            // The thread ends before the dispatcher is gone (a process exiting at once could stop it holding the queue's lock).
            if (disposing && Thread.CurrentThread.ManagedThreadId != ThreadId) thread.Join();
            base.Dispose(disposing);
        }
    }
}

namespace Core.Shared.Utilities.Process
{
    /// <summary>Resolves assemblies from the given folders while it is alive.</summary>
    public sealed class AssemblyResolver : DisposableObjectBase
    {
        private readonly string[] folders;

        public AssemblyResolver(string[] folders)
        {
            this.folders = folders;
            AppDomain.CurrentDomain.AssemblyResolve += Resolve;
        }

        private Assembly Resolve(object sender, ResolveEventArgs args)
        {
            var fileName = new AssemblyName(args.Name).Name + ".dll";
            var path = folders.Select(f => Path.Combine(f, fileName)).FirstOrDefault(File.Exists);
            return path == null ? null : Assembly.LoadFrom(path);
        }

        protected override void Dispose(bool disposing)
        {
            if (IsDisposed) return;
            AppDomain.CurrentDomain.AssemblyResolve -= Resolve;
            base.Dispose(disposing);
        }
    }
}

