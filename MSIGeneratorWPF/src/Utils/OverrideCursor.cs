/*
 * Sets an application-wide mouse cursor override for the lifetime of a using block and removes it
 * on Dispose.
 */
using System;
using System.Windows.Input;

namespace MSIGeneratorWPF.Utils
{
    public class OverrideCursor : IDisposable
    {
        public OverrideCursor(Cursor changeToCursor)
        {
            Mouse.OverrideCursor = changeToCursor;
        }

        #region IDisposable Members

        public void Dispose()
        {
            // Resets to null rather than to any earlier override, so disposing a nested instance
            // also ends the outer one.
            Mouse.OverrideCursor = null;
        }

        #endregion
    }
}
