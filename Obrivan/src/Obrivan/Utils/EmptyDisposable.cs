/*
 * Disposal does nothing here; Dispose calls the overridable Dispose(bool) with true, then
 * suppresses finalization.
 */
using System;

namespace Obrivan.Utils
{
    public class EmptyDisposable : IDisposable
    {
        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
