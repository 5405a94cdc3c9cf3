/*
 * Exception type for mineral-database failures that passes a message, and optionally an inner
 * exception, straight to Exception.
 */
namespace Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase
{
    using System;

    public class MineralDatabaseException : Exception
    {
        public MineralDatabaseException(string message) : base(message)
        {
        }

        public MineralDatabaseException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
