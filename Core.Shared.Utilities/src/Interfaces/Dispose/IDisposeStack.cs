using System;

namespace Core.Shared.Utilities.Interfaces.Dispose
{
    /// <summary>
    /// A stack of objects disposed together, last pushed first.
    /// </summary>
    public interface IDisposeStack : IDisposable
    {
        T Push<T>(T disposable) where T : class, IDisposable;

        void DisposeItem(IDisposable disposable);
    }
}
