using System;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Annotations
{
    /// <summary>
    /// Marks a property of a record whose value may be null.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class AllowedNullAttribute : Attribute
    {
    }
}
