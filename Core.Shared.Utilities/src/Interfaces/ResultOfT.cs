/*
 * Result that also carries a value, which can be read only after success.
 */
namespace Core.Shared.Utilities.Interfaces
{
    using System;

    public sealed class Result<T> : Result
    {
        private readonly T _value;

        public T Value
        {
            get
            {
                // Reading Value on a failure throws InvalidOperationException, so callers test
                // IsSuccess first.
                if (!IsSuccess)
                {
                    throw new InvalidOperationException();
                }

                return _value;
            }
        }

        /// <summary>
        /// The constructor is public, but the base constructor still rejects inconsistent
        /// combinations of flags and message.
        /// </summary>
        public Result(T value, bool isSuccess, string error, bool canBeRetried)
            : base(isSuccess, error, canBeRetried)
        {
            _value = value;
        }
    }
}
