/*
 * Exception that RetryService throws once its retry limit is passed, carrying the last failure as
 * InnerException. The protected constructor supports serialization of this [Serializable] type.
 */
namespace Core.Shared.Utilities.Interfaces.FileAndDisk
{
    using System;
    using System.Runtime.Serialization;

    [Serializable]
    public class RetryException : Exception
    {
        public RetryException()
        {
        }

        public RetryException(string message) : base(message)
        {
        }

        public RetryException(string message, Exception inner) : base(message, inner)
        {
        }

        protected RetryException(
            SerializationInfo info,
            StreamingContext context) : base(info, context)
        {
        }
    }
}
