using System;
using System.Linq;

namespace Rendario.Applications.WelterenMineral.Utils
{
    public static class ExceptionExtensions
    {
        /// <summary>
        /// Whether the exception, or any exception it wraps (an aggregate's inner exceptions
        /// included), is a T.
        /// </summary>
        public static bool IsExceptionOrAnyInnerExceptionOfType<T>(this Exception exception) where T : Exception
        {
            if (exception == null)
            {
                return false;
            }
            if (exception is T)
            {
                return true;
            }
            if (exception is AggregateException aggregate)
            {
                return aggregate.InnerExceptions.Any(e => e.IsExceptionOrAnyInnerExceptionOfType<T>());
            }
            return exception.InnerException.IsExceptionOrAnyInnerExceptionOfType<T>();
        }
    }
}
