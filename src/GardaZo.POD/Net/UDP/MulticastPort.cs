using System;
using System.Net;
using System.Net.Sockets;
using GardaZo.POD.Logging;

namespace GardaZo.POD.Net.UDP
{
    /// <summary>
    /// Provides access to a multicast socket for communicating UDP datagrams with a UDP multicast group.
    /// </summary>
    public class MulticastPort : DisposableObject
    {
        /// <summary>
        /// Initializes a new instance of the MulticastPort class.
        /// </summary>
        /// <param name="multicastGroup">The multicast group to join to read.</param>
        /// <param name="port">The port to use on this machine for multicast communication.</param>
        public MulticastPort(IPAddress multicastGroup, int port) : this(multicastGroup, port, 2)
        { }

        /// <summary>
        /// Initializes a new instance of the MulticastPort class.
        /// </summary>
        /// <param name="multicastGroup">The multicast group to join to read.</param>
        /// <param name="port">The port to use on this machine for multicast communication.</param>
        /// <param name="ttl">The max hops on the network...from 0 to 255...0 means local host only.</param>
        public MulticastPort(IPAddress multicastGroup, int port, int ttl)
        {
            try
            {
                socket_ = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                // Use blocking mode.
                socket_.Blocking = true;
                // ReuseAddress must be set before Bind to take effect. It lets other sockets on
                // this machine bind the same port and share the group's traffic.
                socket_.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
                // Binding to IPAddress.Any on the group's port is what lets datagrams sent to the
                // group on that port reach this socket.
                socket_.Bind(new IPEndPoint(IPAddress.Any, port));
                // With loopback on, this host also receives its own Broadcast datagrams, since it
                // is a member of the group.
                socket_.SetSocketOption(SocketOptionLevel.IP, 
                    SocketOptionName.MulticastLoopback, 1);
                // IPAddress.Any as the local interface leaves it to the network stack to choose
                // which interface joins the group.
                socket_.SetSocketOption(SocketOptionLevel.IP, 
                    SocketOptionName.AddMembership, new MulticastOption(multicastGroup, IPAddress.Any));
                // ttl is the hop limit, 0 to 255. The two-argument constructor passes 2.
                socket_.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, ttl);

                // Broadcast sends to the same group and port that this socket listens on.
                address_ = new IPEndPoint(multicastGroup, port);
            }
            catch
            {
                // Closes any socket already created so a failed constructor does not leave it
                // open. The bare throw keeps the original exception and stack trace.
                OnDispose();

                HandleConstructorException();

                throw;
            }
        }

        /// <summary>
        /// Closes the underlying socket.
        /// </summary>
        protected override void OnDispose()
        {
            // Also runs from the constructor's catch block, so socket_ may still be null here.
            if (null != socket_)
            {
                try
                {
                    // Exceptions from Close are swallowed so disposal always finishes and socket_
                    // is always cleared.
                    socket_.Close();
                }
                catch
                {
                }
                socket_ = null;
            }
        }

        /// <summary>
        /// Gets/Sets the internal receive socket buffer size.
        /// </summary>
        public int ReceiveBufferSize
        {
            get
            {
                lock (LifetimeMutex)
                {
                    ThrowOnDisposed();
                    return socket_.ReceiveBufferSize;
                }
            }
            set
            {
                lock (LifetimeMutex)
                {
                    ThrowOnDisposed();
                    socket_.ReceiveBufferSize = value;
                }
            }
        }

        /// <summary>
        /// Gets/Sets the internal send socket buffer size.
        /// </summary>
        public int SendBufferSize
        {
            get
            {
                lock (LifetimeMutex)
                {
                    ThrowOnDisposed();
                    return socket_.SendBufferSize;
                }
            }
            set
            {
                lock (LifetimeMutex)
                {
                    ThrowOnDisposed();
                    socket_.SendBufferSize = value;
                }
            }
        }

        /// <summary>
        /// Sends the provided data to the currently configured multicast endpoint.
        /// </summary>
        /// <param name="buffer">The data to send.</param>
        /// <exception cref="ArgumentNullException"/>
        /// <exception cref="SocketException"/>
        public void Broadcast(ByteArray buffer)
        {
            lock (LifetimeMutex)
            {
                ThrowOnDisposed();

                if (buffer == null)
                {
                    throw new ArgumentNullException("buffer");
                }
                // A send whose byte count differs from buffer.Count raises NoBufferSpaceAvailable
                // instead of returning normally.
                if (socket_.SendTo(buffer.Bytes, address_) != buffer.Count)
                {
                    throw new SocketException((int)SocketError.NoBufferSpaceAvailable);
                }
            }
        }

        /// <summary>
        /// Attempts to read a datagram at the configured port for the specified timeout.
        /// </summary>
        /// <param name="maxBytes">Max bytes to read.</param>
        /// <param name="timeout">The amount of time to wait for a datagram before returning.</param>
        /// <returns>
        /// Returns any received datagram during the specified timeout or null if a datagram was not received during
        /// the timeout.
        /// </returns>
        /// <exception cref="ObjectDisposedException"/>
        /// <exception cref="SocketException"/>
        public ByteArray Read(int maxBytes, TimeSpan timeout)
        {
            if (maxBytes <= 0)
            {
                throw new ArgumentOutOfRangeException("maxBytes", "must be greater than 0");
            }

            if (timeout < TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException("timeout", "must be at least 0");
            }

            lock (LifetimeMutex)
            {
                // buffer_ only ever grows. A smaller maxBytes reuses the larger buffer, and every
                // Read shares it.
                if (buffer_.Count < maxBytes)
                {
                    buffer_ = new ByteArray(maxBytes);
                }
            }

            DateTime start = RealTimeClock.Now;
            int bytesReceived = 0;
            ByteArray datagram = null;

            // Poll takes microseconds, so 100000 is 0.1 s.
            int pollInterval = 100000; // 0.1 seconds

            // make sure the poll interval can fit the timeout
            if (pollInterval > timeout.TotalMilliseconds * 1000)
            {
                // Shrinks the poll so a short timeout is not overshot by a whole interval. For
                // example, a 20 ms timeout gives 20000 µs, and a zero timeout gives a single
                // immediate check.
                pollInterval = (int)timeout.TotalMilliseconds * 1000;
            }

            // Loops until a non-empty datagram arrives or the timeout passes. A zero-length
            // datagram counts as nothing received.
            do
            {
                // The lock is taken per poll, not around the whole loop, so Dispose can get in
                // between polls. The disposed check is repeated each round.
                lock (LifetimeMutex)
                {
                    ThrowOnDisposed();

                    if (socket_.Poll(pollInterval, SelectMode.SelectRead))
                    {
                        bytesReceived = socket_.Receive(buffer_.Bytes, maxBytes, SocketFlags.None);
                        datagram = buffer_.SubArray(0, bytesReceived);
                    }
                }
            }
            while (bytesReceived == 0 && RealTimeClock.Now - start <= timeout);

            if (bytesReceived > 0)
            {
                return datagram;
            }

            return null;
        }

        /// <summary>
        /// Attempts to read asynchronously.
        /// </summary>
        /// <param name="maxBytes">Max Bytes to read.</param>
        /// <param name="readCompleteHandler">Read callback.</param>
        /// <returns>Handle to active read opeation.</returns>
        /// <exception cref="ArgumentOutOfRangeException"/>
        /// <exception cref="ObjectDisposedException"/>
        /// <exception cref="SocketException"/>
        public IMessageReadOperation BeginRead(int maxBytes, EventHandler readCompleteHandler)
        {
            lock (LifetimeMutex)
            {
                // The disposed check comes before argument validation here, so a disposed port
                // reports ObjectDisposedException even when maxBytes is bad.
                ThrowOnDisposed();

                if (maxBytes <= 0)
                {
                    throw new ArgumentOutOfRangeException("maxBytes", "must be greater than 0");
                }

                DatagramReadOperation readOp = new DatagramReadOperation(socket_);
                readOp.Begin(maxBytes, readCompleteHandler);

                return readOp;
            }
        }

        /// <summary>Socket for reading/writing from multicast group.</summary>
        private Socket socket_;

        /// <summary>IP and port of multicast group.</summary>
        private IPEndPoint address_;

        /// <summary>Reusable buffer for reading.</summary>
        private ByteArray buffer_ = new ByteArray(1024);
    }
}
