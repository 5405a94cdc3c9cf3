/*
 * Step categories fixed to the values 0 to 5, each with a readable label in a Description
 * attribute that code can read in place of the member name.
 */
using System.ComponentModel;

namespace Core.Shared.DMPProxies.Models
{
    public enum StepType
    {
        [Description("Default step")]
        DefaultStep = 0,
        [Description("Device or instrument")]
        DeviceOrInstrument = 1,
        [Description("Application")]
        Application = 2,
        [Description("Service or module")]
        ServiceOrModule = 3,
        [Description("Data")]
        Data = 4,
        [Description("Sample")]
        Sample = 5,
    }
}
