/*
 * Exception type that DataLoader throws when classification fails, with the usual empty, message
 * and message-with-inner-cause constructors.
 */
using System;

namespace WelterenMineralModel
{
    public class DataLoadException : Exception
    {
        public DataLoadException()
        {
        }

        public DataLoadException(string message) : base(message)
        {
        }

        public DataLoadException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
