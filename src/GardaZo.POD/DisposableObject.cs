using System;

namespace GardaZo.POD
{
    /// <summary>
    /// Base class for objects that own resources: Dispose() runs the subclass's
    /// OnDispose() exactly once, and members may refuse calls once disposed.
    /// </summary>
    public abstract class DisposableObject : IDisposable
    {
        /// <summary>
        /// Disposes the object, running OnDispose() the first time only.
        /// </summary>
        public void Dispose()
        {
            // The lock ensures concurrent Dispose calls run OnDispose once. It also keeps disposal
            // from interleaving with members that hold LifetimeMutex.
            lock (lifetimeMutex_)
            {
                if (disposed_)
                {
                    return;
                }
                // The flag is set before OnDispose runs. If OnDispose throws, the object stays
                // disposed, and later Dispose calls return without retrying.
                disposed_ = true;
                OnDispose();
            }
        }

        /// <summary>
        /// Gets whether the object has been disposed.
        /// </summary>
        public bool Disposed
        {
            get { return disposed_; }
        }

        /// <summary>
        /// Called once, when the object is disposed; releases the subclass's resources.
        /// </summary>
        protected abstract void OnDispose();

        /// <summary>
        /// Gets the lock object that guards the lifetime of the object.
        /// </summary>
        protected object LifetimeMutex
        {
            get { return lifetimeMutex_; }
        }

        /// <summary>
        /// Throws an ObjectDisposedException once the object is disposed.
        /// </summary>
        protected void ThrowOnDisposed()
        {
            // This check takes no lock. Callers hold LifetimeMutex when the state must not change
            // right after the check.
            if (disposed_)
            {
                throw new ObjectDisposedException(GetType().Name);
            }
        }

        /// <summary>
        /// Called by a failing constructor before it rethrows: leaves the object disposed
        /// without running OnDispose() later.
        /// </summary>
        protected void HandleConstructorException()
        {
            // No lock is taken and OnDispose never runs, so anything the constructor already
            // acquired is not released here.
            disposed_ = true;
        }

        /// <summary>The lock object for the object's lifetime.</summary>
        private object lifetimeMutex_ = new object();

        /// <summary>True once the object is disposed.</summary>
        private volatile bool disposed_ = false;
    }
}
