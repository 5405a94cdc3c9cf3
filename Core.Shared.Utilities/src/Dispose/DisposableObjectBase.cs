using Core.Shared.Utilities.Interfaces.Dispose;
using System;

namespace Core.Shared.Utilities.Dispose
{
    /// <summary>
    /// A base implementation of an Disposable object.
    /// </summary>
    public class DisposableObjectBase : IDisposable
    {
        /// <summary>
        /// Gets the dispose stack.
        /// </summary>
        private DisposeStack _disposeStack;

        /// <summary>
        /// Gets the DisposeStack.
        /// </summary>
        protected IDisposeStack DisposeStack => _disposeStack ?? (_disposeStack = new DisposeStack());

        /// <summary>
        /// Gets a value indicating whether the object is disposed.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is disposed; otherwise, <c>false</c>.
        /// </value>
        protected bool IsDisposed { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="DisposableObjectBase" /> class.
        /// </summary>
        protected DisposableObjectBase()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DisposableObjectBase" /> class.
        /// </summary>
        /// <param name="disposeStack">The dispose stack.</param>
        protected DisposableObjectBase(IDisposeStack disposeStack) : this()
        {
            // Registers this object with the given stack so it is disposed together with it.
            if (disposeStack == null) throw new ArgumentNullException(nameof(disposeStack));
            disposeStack.Push(this);
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="DisposableObjectBase" /> class.
        /// </summary>
        ~DisposableObjectBase()
        {
            // Passes false, so only unmanaged cleanup happens. Overrides skip managed objects on
            // this path.
            Dispose(false);
        }

        /// <summary>
        /// Disposes the object. Please override this method to dispose specifics objects.
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        protected virtual void Dispose(bool disposing)
        {
            // Repeated Dispose calls do nothing.
            if (IsDisposed)
            {
                return;
            }

            if (disposing)
            {
                // Dispose specific objects when disposing = true
                _disposeStack?.Dispose();
                // Later access to DisposeStack lazily creates a new, empty stack.
                _disposeStack = null;
            }

            // Indicate that the instance has been disposed.
            IsDisposed = true;
        }

        /// <inheritdoc />
        /// <summary>
        /// Disposes the object and all underlying objects.
        /// </summary>
        public void Dispose()
        {
            // Dispose, this means that the user has called the Dispose method and we normally dispose all managed and unmanaged resources
            Dispose(true);
            // After an explicit Dispose the finalizer has nothing left to do.
            GC.SuppressFinalize(this);
        }
    }
}
