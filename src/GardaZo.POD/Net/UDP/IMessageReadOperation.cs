namespace GardaZo.POD.Net.UDP
{
    /// <summary>
    /// An asynchronous read of one message (datagram).
    /// </summary>
    public interface IMessageReadOperation : IAsyncOperation
    {
        /// <summary>
        /// Waits for the read to complete and returns the bytes read.
        /// </summary>
        ByteArray End();
    }
}
