using System;

namespace GardaZo.POD
{
    /// <summary>
    /// An operation that completes asynchronously.
    /// </summary>
    public interface IAsyncOperation
    {
        /// <summary>
        /// Waits until the operation completes or the timeout passes.
        /// </summary>
        /// <returns>True if the operation has completed.</returns>
        bool WaitForCompletion(TimeSpan timeout);
    }
}
