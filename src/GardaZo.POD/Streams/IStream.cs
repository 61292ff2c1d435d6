using System;

namespace GardaZo.POD.Streams
{
    /// <summary>
    /// A stream of bytes that can be read and written with timeouts.
    /// </summary>
    public interface IStream : IDisposable
    {
        /// <summary>
        /// Reads at least minCount and at most maxCount bytes into buffer at index.
        /// </summary>
        /// <returns>Number of bytes read.</returns>
        int Read(ByteArray buffer, int index, int minCount, int maxCount, TimeSpan timeout);

        /// <summary>
        /// Writes count bytes of buffer from index.
        /// </summary>
        /// <returns>Number of bytes written.</returns>
        int Write(ByteArray buffer, int index, int count, TimeSpan timeout);

        /// <summary>
        /// Starts an asynchronous read of at least minBytes and at most maxBytes bytes.
        /// </summary>
        IStreamReadOperation BeginRead(int minBytes, int maxBytes, EventHandler readCompleteHandler);
    }

    /// <summary>
    /// An asynchronous read from an IStream.
    /// </summary>
    public interface IStreamReadOperation : IAsyncOperation
    {
        /// <summary>
        /// Waits for the read to complete and returns the bytes read.
        /// </summary>
        ByteArray End();
    }
}
