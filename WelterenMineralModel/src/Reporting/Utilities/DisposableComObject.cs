using System;
using System.Runtime.InteropServices;

namespace Rendario.Applications.WelterenMineral.Utilities
{
    /// <summary>
    /// Holds an Office COM object for a using block and releases it at the end. A null or a plain
    /// .NET object is held and left alone.
    /// </summary>
    public sealed class DisposableComObject<T> : IDisposable where T : class
    {
        public DisposableComObject(T value)
        {
            Value = value;
        }

        public T Value { get; }

        public void Dispose()
        {
            if (Value != null && Marshal.IsComObject(Value))
            {
                Marshal.ReleaseComObject(Value);
            }
        }
    }
}
