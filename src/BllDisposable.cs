using System;

namespace BLL
{
    /// <summary>
    /// Base of the business-logic classes: disposable, with the usual Dispose pattern.
    /// </summary>
    public class BllDisposable : IDisposable
    {
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>Releases what a business class holds; the base holds nothing.</summary>
        protected virtual void Dispose(bool tlDisposing)
        {
        }
    }
}
