using System;

namespace Rendario.Applications.WelterenMineral.Utils.Bootstrap
{
    /// <summary>
    /// Holds one instance of T per thread; a single locator is shared (registered once) and each
    /// thread sets and sees its own current instance.
    /// </summary>
    public class ThreadStaticServiceLocator<T> where T : class
    {
        [ThreadStatic]
        private static T _current;

        public T Current
        {
            get
            {
                if (_current == null)
                {
                    throw new InvalidOperationException($"No {typeof(T).Name} is set for this thread.");
                }
                return _current;
            }
        }

        public bool Available => _current != null;

        public void SetCurrentInstance(T instance)
        {
            _current = instance;
        }
    }
}
