using System;

// The provided code is in a header file,  not in this project,  so:
// ReSharper disable InconsistentNaming

namespace Maps.Plugins.Interfaces.DataStructures.Logging
{
    /// <summary>
    /// Category flags, marking the domain or aspect of software functionality.
    /// </summary>
    [Flags]
    public enum Category : uint
    {
        /// <summary>
        /// Not defined yet.
        /// </summary>
        StateChange = 0x1,

        /// <summary>
        /// Not defined yet.
        /// </summary>
        Parameter = 0x2,

        /// <summary>
        /// A method,  function or procedure is invoked or returns.
        /// </summary>
        MethodInvocation = 0x4,

        /// <summary>
        /// Not defined yet.
        /// </summary>
        Synchronization = 0x10,

        /// <summary>
        /// A notification to another module or component is generated.
        /// </summary>
        Notification = 0x20,

        /// <summary>
        /// The providing module or component is starting.
        /// </summary>
        Startup = 0x80,

        /// <summary>
        ///  A configuration calculation, value determination or other value or parameter evaluation within
        /// the module or component providing module is performed.
        /// </summary>
        Configuration = 0x100,

        /// <summary>
        /// Data communication with other modules or components is performed.
        /// </summary>
        Communication = 0x200,

        /// <summary>
        /// The provided module or component accesses its hardware layer.
        /// </summary>
        Hardware = 0x400,

        /// <summary>
        /// Not defined yet.
        /// </summary>
        InternalError = 0x1000,

        /// <summary>
        /// The software performs a decision point evaluation,  like if,  else,  switch,  case,  etc.
        /// </summary>
        DecisionPoint = 0x2000,

        /// <summary>
        /// Service specific log entries which are used for debugging.
        /// </summary>
        Service = 0x200000,

        /// <summary>
        /// Available category as per developers choice.
        /// </summary>
        Developer1 = 0x1000000,

        /// <summary>
        /// Available category as per developers choice.
        /// </summary>
        Developer2 = 0x2000000,

        /// <summary>
        /// Available category as per developers choice.
        /// </summary>
        Developer3 = 0x4000000,

        /// <summary>
        /// Available category as per developers choice.
        /// </summary>
        Developer4 = 0x8000000,

        /// <summary>
        /// Available category as per developers choice.
        /// </summary>
        Developer5 = 0x10000000,

        /// <summary>
        /// Available category as per developers choice.
        /// </summary>
        Developer6 = 0x20000000,

        /// <summary>
        /// Available category as per developers choice.
        /// </summary>
        Developer7 = 0x40000000,

        /// <summary>
        /// Available category as per developers choice.
        /// </summary>
        Developer8 = 0x80000000,

        /// <summary>
        /// All categories as a bit field.
        /// </summary>
        All = 0xFF0FFFFF
    }
}
