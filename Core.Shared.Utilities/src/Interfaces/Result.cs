/*
 * Outcome of an operation: success, or failure with an error message and a flag saying whether a
 * retry may help. The constructor requires that success has no error and no retry flag, and that
 * failure has a non-empty error. Callers use the Fail and Ok factories, and Result<T> adds a
 * value.
 */
namespace Core.Shared.Utilities.Interfaces
{
    using System;

    /// <summary>
    /// Implements a class that represents operation result and can be used as return type of methods.
    /// </summary>
    public class Result
    {
        public bool IsSuccess { get; }
        public string Error { get; }
        public bool IsFailure => !IsSuccess;
        public bool CanBeRetried { get; }

        protected Result(bool isSuccess, string error, bool canBeRetried)
        {
            if (isSuccess && !string.IsNullOrEmpty(error))
            {
                throw new ArgumentException("When succeeded you should not pass an error message.");
            }

            if (isSuccess & canBeRetried)
            {
                throw new ArgumentException("When succeeded the operation should not be retried.");
            }

            if (!isSuccess && string.IsNullOrEmpty(error))
            {
                throw new ArgumentException("When failed you need to pass an error message.");
            }

            IsSuccess = isSuccess;
            Error = error;
            CanBeRetried = canBeRetried;
        }

        /// <summary>
        /// A null or empty message makes the constructor throw ArgumentException.
        /// </summary>
        public static Result Fail(string message, bool canBeRetried = false)
        {
            return new Result(false, message, canBeRetried);
        }

        public static Result<T> Fail<T>(string message, bool canBeRetried = false)
        {
            // A failed Result<T> holds default(T), which Value never returns because it throws on
            // failure.
            return new Result<T>(default(T), false, message, canBeRetried);
        }

        public static Result Ok()
        {
            // string.Empty passes the success check, which tests with IsNullOrEmpty.
            return new Result(true, string.Empty, false);
        }

        public static Result<T> Ok<T>(T value)
        {
            return new Result<T>(value, true, string.Empty, false);
        }
    }
}
