using System;
using System.Collections;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Rendario.Applications.WelterenMineral.Utils
{
    /// <summary>
    /// Manages the displaying of cursors - with push and pop semantics
    /// </summary>
    public class CursorFactory
    {
        /// <summary>
        /// This is one static stack shared by all callers, so pushes and pops must pair up in
        /// last-in, first-out order.
        /// </summary>
        private static readonly Stack CursorStack = new Stack();

        protected CursorFactory()
        {
        }

        /// <summary>
        /// Show provided cursor
        /// </summary>
        /// <param name="newCursor"></param>
        public static void Show(Cursor newCursor)
        {
            // The current cursor is saved first, so Restore returns to it.
            CursorStack.Push(Cursor.Current);
            Cursor.Current = newCursor;
        }

        /// <summary>
        /// Show the wait (i.e. Spinny) cursor
        /// </summary>
        public static void ShowWaitCursor()
        {
            Show(Cursors.WaitCursor);
        }

        /// <summary>
        /// Special case - we don't constructor the old cursor - just dispose the object - creating a 
        /// nice little disposable singleton!
        /// </summary>
        /// <returns></returns>
        public static IDisposable ShowContext(Cursor newCursor)
        {
            Show(newCursor);
            // Dispose pops whatever is on top of the stack, which is this call's cursor only if
            // inner uses were restored first.
            return new GenericDisposable(Restore);
        }

        /// <summary>
        /// Show the wait cursor and restore on dispose
        /// </summary>
        /// <returns></returns>
        public static IDisposable ShowWaitContext()
        {
            return ShowContext(Cursors.WaitCursor);
        }

        /// <summary>
        /// Display a wait cursor until all pending tasks are complete
        /// </summary>
        /// <param name="tasks"></param>
        public static void ShowWaitCursorUntilTasksComplete(System.Collections.Generic.IEnumerable<Task> tasks)
        {
            using (ShowWaitContext())
            {
                // Blocks the calling thread, so the wait cursor stays until every task ends. A
                // faulted task makes WaitAll throw, and the cursor is still restored.
                Task.WaitAll(tasks.ToArray());
            }
        }

        /// <summary>
        /// Show the last cursor in the stack
        /// </summary>
        public static void Restore()
        {
            // Does nothing when the stack is empty, so an extra Restore is harmless.
            if (CursorStack.Count > 0)
                Cursor.Current = CursorStack.Pop() as Cursor;
        }

        /// <summary>
        /// Restore the first cursor in the cursor stack, clearing the stack
        /// </summary>
        public static void RestoreFirst()
        {
            Cursor first = null;
            while (CursorStack.Count > 0)
            {
                // The last pop is the bottom entry, which is the cursor from before the first
                // Show.
                first = CursorStack.Pop() as Cursor;
            }
            if (first != null)
                Cursor.Current = first;
        }

        #region Nested type: UseWaitCursor

        /// <summary>
        /// Constructor pushes the wait cursor, Dispose pops the top cursor from the stack
        /// </summary>
        public class UseWaitCursor : IDisposable
        {
            public UseWaitCursor()
            {
                ShowWaitCursor();
            }

            public void Dispose()
            {
                Restore();
            }
        }

        #endregion
    }
}
