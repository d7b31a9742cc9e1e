/*
 * Sets the wait cursor over the whole application and restores the previous override on dispose,
 * so nested uses unwind correctly when they are disposed in reverse order.
 */
using System;
using System.Windows.Input;

namespace DataViewer
{
    /// <summary>Shows the wait cursor until disposed.</summary>
    public class WaitCursor : IDisposable
    {
        private readonly Cursor previousCursor;

        public WaitCursor()
        {
            previousCursor = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;
        }

        public void Dispose()
        {
            Mouse.OverrideCursor = previousCursor;
        }
    }
}
