using Core.Shared.Utilities.Interfaces.Dispose;
using System;
using System.Collections.Generic;

namespace Core.Shared.Utilities.Dispose
{
    /// <summary>
    /// A stack to control life-cycle of objects.
    /// </summary>
    public sealed class DisposeStack : DisposableObjectBase, IDisposeStack
    {
        /// <summary>
        /// Gets the disposables.
        /// </summary>
        private List<IDisposable> Disposables { get; } = new List<IDisposable>();

        /// <summary>
        /// Disposes the dispose stack.
        /// </summary>
        /// <param name="disposing">if set to <c>true</c> [disposing].</param>
        protected override void Dispose(bool disposing)
        {
            // Items are disposed only on an explicit Dispose. The finalizer path leaves them
            // alone.
            if (IsDisposed)
            {
                return;
            }

            if (disposing)
            {
                InternalDispose();
            }

            // Dispose the base object
            base.Dispose(disposing);
        }

        /// <summary>
        /// Pushes the specified disposable object.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="disposable">The disposable object.</param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException">disposable</exception>
        /// <exception cref="InvalidOperationException">You are pushing the DisposeStack</exception>
        public T Push<T>(T disposable) where T: class, IDisposable
        {
            if (disposable == null) throw new ArgumentNullException(nameof(disposable));
            // A stack cannot hold itself.
            if (ReferenceEquals(this, disposable)) throw new InvalidOperationException("You are pushing the DisposeStack");

            // Push, DisposeItem and disposal can run on different threads, so the list is always
            // locked.
            lock (Disposables)
            {
                // No duplicate check: an item pushed twice is disposed twice.
                Disposables.Add(disposable);
            }

            return disposable;
        }

        /// <summary>
        /// Disposes the specified item.
        /// </summary>
        /// <param name="disposable">The disposable object.</param>
        public void DisposeItem(IDisposable disposable)
        {
            if (disposable == null)
            {
                return;
            }

            lock (Disposables)
            {
                // Remove drops only the first occurrence. The item is disposed even if it was
                // never in the stack.
                Disposables.Remove(disposable);
            }

            // Outside the lock, so a slow Dispose does not block other threads using the stack.
            disposable.Dispose();
        }

        /// <summary>
        /// Internals the dispose.
        /// </summary>
        private void InternalDispose()
        {
            // Create a copy of the list of disposables. Reverse the list to dispose the 
            // objects in the revers way
            var tempItemsToDispose = new List<IDisposable>();
            // Snapshot and clear under the lock. Items pushed during disposal are not part of this
            // pass.
            lock (Disposables)
            {
                tempItemsToDispose.AddRange(Disposables);
                Disposables.Clear();
            }

            // Last in, first out: push A then B, and B is disposed before A.
            tempItemsToDispose.Reverse();
            foreach (var item in tempItemsToDispose)
            {
                // An exception here stops disposal of the remaining items.
                item.Dispose();
            }
        }
    }
}
