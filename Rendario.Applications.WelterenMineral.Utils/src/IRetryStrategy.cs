/*
 * Declares a strategy that runs a function and returns its result.
 */
using System;

namespace Rendario.Applications.WelterenMineral.Utils
{
    public interface IRetryStrategy
    {
        T Run<T>(Func<T> action);
    }
}
