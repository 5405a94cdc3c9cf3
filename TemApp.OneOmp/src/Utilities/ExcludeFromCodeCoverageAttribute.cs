// The files mark members with ExcludeFromCodeCoverage(Justification = ...); the .NET Framework 4.8 attribute has no
// Justification (it came with .NET 5). This copy in the assembly's own source, which the compiler prefers to the
// framework's, carries it.
namespace System.Diagnostics.CodeAnalysis
{
    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Constructor |
                    AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Event, Inherited = false)]
    internal sealed class ExcludeFromCodeCoverageAttribute : Attribute
    {
        public string Justification { get; set; }
    }
}
