/*
 * Progress states fixed to the values 0 to 4, each with readable text in a Description attribute.
 */
using System.ComponentModel;

namespace Core.Shared.DMPProxies.Models
{
    public enum Status
    {
        [Description("Not started")]
        NotStarted = 0,
        [Description("In progress")]
        InProgress = 1,
        [Description("Suspended")]
        Suspended = 2,
        [Description("Warning")]
        Warning = 3,
        [Description("Completed")]
        Completed = 4
    }
}
