/*
 * Each severity is a distinct bit, so [Flags] lets values combine, for example Warning | Error =
 * 6.
 */
using System;

namespace Maps.Plugins.Interfaces.DataStructures.Logging
{
    [Flags]
    public enum Severity
    {
        Informational = 1,
        Warning = 2,
        Error = 4,
        Fatal = 8,
        Trace = 16
    }
}
