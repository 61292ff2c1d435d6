namespace GardaZo.POD.Net.TCP
{
    /// <summary>
    /// Handles a connection accepted by a TcpSocketListener.
    /// </summary>
    /// <param name="socket">The connected socket.</param>
    public delegate void TcpConnectionHandler(TcpSocket socket);
}
