/*
 * Exception type for authorization failures against the entity service, with the three usual
 * constructors and a serialization constructor.
 */
namespace Core.Shared.DMPProxies.Exceptions
{
    using System;
    using System.Runtime.Serialization;

    [Serializable]
    public class DMPAuthorizationException : Exception
    {
        public DMPAuthorizationException()
        {
        }

        public DMPAuthorizationException(string message) : base(message)
        {
        }

        public DMPAuthorizationException(string message, Exception inner) : base(message, inner)
        {
        }
        
        /// <summary>
        /// Rebuilds the exception from serialized data, which goes with the Serializable attribute.
        /// </summary>
        protected DMPAuthorizationException(
        SerializationInfo info, 
        StreamingContext context) : base(info, context)
        { 
 
        }
    }
}
