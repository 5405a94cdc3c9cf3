using System;
using System.Collections.Generic;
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

        /// <summary>
        /// The messages of an exception and of every exception inside it (inner exceptions, and each of an
        /// aggregate's), outermost first, joined by the separator.
        /// </summary>
        public static string ConcatenateInnerErrorMessagess(this Exception exception, string separator)
        {
            return string.Join(separator, Messages(exception).Distinct());
        }

        private static IEnumerable<string> Messages(Exception exception)
        {
            if (exception == null)
            {
                yield break;
            }

            yield return exception.Message;

            var inner = exception is AggregateException aggregate ? aggregate.InnerExceptions : (IEnumerable<Exception>)new[] { exception.InnerException };
            foreach (var message in inner.SelectMany(Messages))
            {
                yield return message;
            }
        }
    }
}
