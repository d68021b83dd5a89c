using System;

namespace BLL
{
    /// <summary>
    /// Base of the business-logic classes: disposable, with the usual Dispose pattern.
    /// </summary>
    public class BllDisposable : IDisposable
    {
        private bool llDisposed;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool tlDisposing)
        {
            llDisposed = true;
        }
    }
}
