using System;

namespace ALVOVIA.Utils
{
    /// <summary>
    /// Base for objects that release what they hold in OnDispose. Dispose() runs OnDispose once;
    /// later calls do nothing.
    /// </summary>
    public abstract class DisposableBase : IDisposable
    {
        private bool _disposed = false;
        protected abstract void OnDispose();

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            OnDispose();
        }
    }
}
