/*
 * Exception type that can only be built with a message.
 */
using System;

namespace WelterenMineralModel
{
    public class MissingDataException : Exception
    {
        public MissingDataException(string message)
            : base(message)
        {
        }
    }
}
