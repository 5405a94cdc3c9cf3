using System;

namespace Rendario.Mre.Exceptions
{
    /// <summary>
    /// Raised by the editor's business layer when data cannot be saved; the message is meant for
    /// the user.
    /// </summary>
    public class MreException : Exception
    {
        public MreException(string message) : base(message)
        {
        }

        public MreException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
