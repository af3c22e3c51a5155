using System;
using System.Windows;
using System.Windows.Input;

namespace GarvaNex
{
    /// <summary>
    /// A utility class to change the state of the mouse cursor, which you can use with the using statement:
    /// using (new WaitCursor())
    /// {
    ///     // do heavy crunching
    /// }
    /// </summary>
    public class WaitCursor : IDisposable
    {
        private Cursor _previousCursor;

        public WaitCursor()
        {
            // Saving the previous cursor lets nested WaitCursors restore it in reverse order.
            _previousCursor = Mouse.OverrideCursor;

            Mouse.OverrideCursor = Cursors.Wait;
        }

        #region IDisposable Members

        public void Dispose()
        {
            Mouse.OverrideCursor = _previousCursor;
        }

        #endregion
    }
}
