using System;
using Core.Shared.Utilities.Interfaces;

namespace Core.Shared.Utilities.Extensions
{
    /// <summary>
    /// Provides extension methods for the <see cref="Result" /> class or inherited from the result class.
    /// </summary>
    public static class ResultExtensions
    {
        /// <summary>
        /// Calls the specified action when the result is successful.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="result">The result.</param>
        /// <param name="action">The action.</param>
        /// <returns></returns>
        public static Result<T> OnSuccess<T>(this Result<T> result, Action action)
        {
            // The action runs only on success. The same result is returned so calls can be
            // chained.
            if (result.IsSuccess)
            {
                action();
            }

            return result;
        }

        /// <summary>
        /// Calls the specified action when the result is successful.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="result">The result.</param>
        /// <param name="action">The action.</param>
        /// <returns></returns>
        public static Result<T> OnSuccess<T>(this Result<T> result, Action<Result<T>> action)
        {
            // A failed result is returned untouched, and the action never sees it.
            if (result.IsFailure)
            {
                return result;
            }

            action(result);
            return result;
        }

        /// <summary>
        /// Calls the specified action when the result is not successful.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="result">The result.</param>
        /// <param name="action">The action.</param>
        /// <returns></returns>
        public static Result<T> OnFailure<T>(this Result<T> result, Action<Result<T>> action)
        {
            // Only failed results reach the action. Successful ones pass through unchanged.
            if (result.IsSuccess)
            {
                return result;
            }

            action(result);
            return result;
        }

        /// <summary>
        /// Maps this instance.
        /// </summary>
        /// <typeparam name="T">The expected result.</typeparam>
        /// <typeparam name="TResult">The type of the mapped result.</typeparam>
        /// <param name="result">The result.</param>
        /// <param name="func">The function.</param>
        /// <returns></returns>
        public static Result<TResult> Map<T, TResult>(this Result<T> result, Func<T, TResult> func)
        {
            if (result.IsFailure)
            {
                // The error is carried into the new result type, and func is not called.
                return Result.Fail<TResult>(result.Error, false);
            }

            // Exceptions thrown by func propagate and are not turned into a failed result.
            return Result.Ok(func(result.Value));
        }
    }
}
