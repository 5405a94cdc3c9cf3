/*
 * Declares validation that reports errors and warnings together, on top of INotifyDataErrorInfo.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace Rendario.Applications.WelterenMineral.Utils
{
    public enum MessageType
    {
        Error,
        Warning
    }

    public interface INotifyValidationInfo : INotifyDataErrorInfo
    {
        IEnumerable<ValidationMessage> GetErrorsAndWarnings();
    }
}
