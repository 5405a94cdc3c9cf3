/*
 * Exception type for rejected requests to the entity service, with the three usual constructors
 * and a serialization constructor.
 */
namespace Core.Shared.DMPProxies.Exceptions
{
    using System;
    using System.Runtime.Serialization;

    [Serializable]
    public class DMPBadRequestException : Exception
    {
        public DMPBadRequestException()
        {
        }

        public DMPBadRequestException(string message) : base(message)
        {
        }

        public DMPBadRequestException(string message, Exception inner) : base(message, inner)
        {
        }
        
        /// <summary>
        /// Rebuilds the exception from serialized data, which goes with the Serializable attribute.
        /// </summary>
        protected DMPBadRequestException(
        SerializationInfo info, 
        StreamingContext context) : base(info, context)
        { 
 
        }
    }
}
