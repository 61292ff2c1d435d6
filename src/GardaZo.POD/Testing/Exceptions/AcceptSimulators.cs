using System.Net.Sockets;

namespace GardaZo.POD.Testing.Exceptions
{
    /// <summary>
    /// Exception simulator for TcpSocketListener before it begins accepting a connection.
    /// </summary>
    public static class BeginAccept
    {
        /// <summary>
        /// A single shared instance: once a test arms it, every call to BeginAccept.Simulate throws
        /// until it is disarmed.
        /// </summary>
        public static readonly ExceptionSimulator Simulator = new ExceptionSimulator(new SocketException((int)SocketError.NetworkDown));

        public static void Simulate()
        {
            Simulator.Simulate();
        }
    }

    /// <summary>
    /// Exception simulator for TcpSocketListener before it ends accepting a connection.
    /// </summary>
    public static class EndAccept
    {
        /// <summary>
        /// A single shared instance: once armed, every EndAccept.Simulate call throws
        /// ConnectionReset until it is disarmed.
        /// </summary>
        public static readonly ExceptionSimulator Simulator = new ExceptionSimulator(new SocketException((int)SocketError.ConnectionReset));

        public static void Simulate()
        {
            Simulator.Simulate();
        }
    }
}
