/*
 * Wraps each call with a Trace line before it and one after it, timing it with wall-clock
 * DateTime.Now. A call that throws is logged at Error level with its exception and then rethrown.
 */
using System;
using System.Linq;
using Castle.DynamicProxy;
using NLog;

namespace Rendario.Applications.WelterenMineral.Utils.Bootstrap
{
    /// <summary>
    /// Logs each intercepted call with its arguments, its duration and any exception it throws.
    /// </summary>
    public class CallLoggerInterceptor : IInterceptor
    {
        private static readonly Logger _logger = LogManager.GetLogger(typeof(CallLoggerInterceptor).FullName);

        public void Intercept(IInvocation invocation)
        {
            // Falls back to the method's declaring type when the invocation has no target, and
            // prints null arguments as "null".
            var call = $"{invocation.TargetType?.Name ?? invocation.Method.DeclaringType?.Name}.{invocation.Method.Name}({string.Join(", ", invocation.Arguments.Select(a => a?.ToString() ?? "null"))})";
            _logger.Trace("Calling {0}", call);
            var started = DateTime.Now;
            try
            {
                invocation.Proceed();
                _logger.Trace("{0} returned after {1} ms", call, (DateTime.Now - started).TotalMilliseconds);
            }
            catch (Exception exception)
            {
                _logger.Error(exception, "{0} threw after {1} ms", call, (DateTime.Now - started).TotalMilliseconds);
                // A bare throw keeps the original stack trace for callers.
                throw;
            }
        }
    }
}
