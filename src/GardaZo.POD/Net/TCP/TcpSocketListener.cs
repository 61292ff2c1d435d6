using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using GardaZo.POD.Logging;
using EndAccept = GardaZo.POD.Testing.Exceptions.EndAccept;
using BeginAccept = GardaZo.POD.Testing.Exceptions.BeginAccept;

namespace GardaZo.POD.Net.TCP
{
    /// <summary>
    /// Listens on TCP/IP sockets
    /// </summary>
    public class TcpSocketListener : DisposableObject
    {
        /// <summary>
        /// Initializes a new instance of the TcpSocketListener class.
        /// </summary>
        public TcpSocketListener()
        {
            // This is the default backlog of pending connection requests.
            queueSize_ = 10;
        }

        /// <summary>
        /// Initializes a new instance of the TcpSocketListener class.
        /// </summary>
        /// <param name="queueSize">Queue size of the listener. This number specifies the queue
        /// of incoming connection requests that is sustained by the system while listener is performing
        /// some processing.</param>
        public TcpSocketListener(int queueSize)
        {
            // A queueSize of 0 is accepted and passed straight to Listen.
            if (queueSize < 0 || queueSize > 1000)
            {
                HandleConstructorException();
                throw new ArgumentOutOfRangeException("queueSize", queueSize,
                    "must be between 0 and 1000");
            }

            queueSize_ = queueSize;
        }

        /// <summary>
        /// Stops listening on a TCP/IP port and closes underlying socket.
        /// </summary>
        protected override void OnDispose()
        {
            lock (LifetimeMutex)
            {
                // Closes the underlying socket, causing pending BeginAccept calls to
                // call the OnConnection method (with a closed socket).
                if (socket_ != null)
                {
                    // Closing the socket completes any pending accept. OnConnection then sees
                    // Disposed and returns without accepting again.
                    socket_.Close();
                }
            }
        }

        /// <summary>
        /// Gets the address at which this listener is listening on.
        /// </summary>
        /// <value>The address at which this listener is listening on.</value>
        /// <exception cref="InvalidOperationException">This class isn't listening on a port.</exception>
        public IPEndPoint Address
        {
            get
            {
                lock (LifetimeMutex)
                {
                    ThrowOnDisposed();

                    // address_ is only set once Restart has bound a socket, so this property
                    // throws until listening has started.
                    if (address_ != null)
                    {
                        return address_;
                    }
                    else
                    {
                        throw new InvalidOperationException("TcpSocketListener is not listening");
                    }
                }
            }
        }

        /// <summary>
        /// Starts listening for connections on the given port.
        /// </summary>
        /// <param name="handler">Connect handler to process connections.</param>
        /// <param name="port">Port to listen for connections.</param>
        /// <exception cref="ArgumentNullException">The specified handler is null.</exception>
        /// <exception cref="InvalidOperationException">Already listening.</exception>
        public void StartListening(TcpConnectionHandler handler, int port)
        {
            StartListening(handler, IPAddress.Any, port);
        }

        /// <summary>
        /// Starts listening for connections on the given port and interface.
        /// </summary>
        /// <param name="interfaceAddr">The local endpoint to listen for incoming connections</param>
        /// <param name="handler">Connect handler to process connections.</param>
        /// <param name="port">Port to listen for connections.</param>
        /// <exception cref="ArgumentNullException">The specified handler is null.</exception>
        /// <exception cref="InvalidOperationException">Already listening.</exception>
        public void StartListening(TcpConnectionHandler handler, IPAddress interfaceAddr, int port)
        {
            if (handler == null)
            {
                throw new ArgumentNullException("handler");
            }

            lock (LifetimeMutex)
            {
                ThrowOnDisposed();

                // These values are kept because every later Restart binds with them, not just the
                // first one.
                connectHandler_ = handler;
                interfaceAddr_ = interfaceAddr;
                port_ = port;

                if (socket_ == null)
                {
                    // Restart throws if binding fails. The exception reaches the caller, and
                    // socket_ is left null.
                    Restart();
                }
                else
                {
                    throw new InvalidOperationException("already listening");
                }
            }
        }

        private void OnConnection(IAsyncResult result)
        {
            Socket socket = null;

            lock (LifetimeMutex)
            {
                try
                {
                    // EndAccept will throw ObjectDisposedException
                    // if this method was invoked due to the close of a
                    // listening socket (prior to restart), so this simplifies error
                    // handling.
                    if (false == Disposed)
                    {
                        EndAccept.Simulate();
                        socket = socket_.EndAccept(result);
                        if (null != socket)
                        {
                            // Call our handler on a threadpool thread.
                            if (null != connectHandler_)
                            {
                                // The handler runs on its own work item, outside LifetimeMutex. A
                                // slow handler therefore does not hold up the next accept, and a
                                // handler that calls Dispose does not block on the lock.
                                ThreadPool.QueueUserWorkItem(ConnectHandler, socket);
                            }

                            // Initiate another accept (must recheck conditions since the
                            // call to the connect handler on the threadpool thread may
                            // have disposed this instance).
                            if (null != socket_)
                            {
                                BeginAccept.Simulate();
                                // Issue the next accept only after this one has completed, so at
                                // most one accept is pending on the socket at a time.
                                socket_.BeginAccept(OnConnection, null);
                            }
                        }
                    }
                }
                // Expected exception to occur when we are disposed.
                catch (ObjectDisposedException)
                {
                }
                // Unexpected but possible (due to network issues, etc).
                // Restart on another threadpool thread (since we are terminating
                // an event callback on the system's iocp thread right now).
                catch (Exception e)
                {
                    logger_.LogError("Failed to accept new connection ({0}).",
                        e.Message);

                    if (false == Disposed)
                    {
                        // Only a socket that has not been disposed is restarted. The accept loop
                        // has stopped here because no new BeginAccept was issued, so without this
                        // the listener would silently stop taking connections.
                        ThreadPool.QueueUserWorkItem(QueuedRestart);
                    }
                }
            }
        }

        private void QueuedRestart(object unused)
        {
            // The wait runs outside the lock so Dispose is not blocked during the delay. Failed
            // restarts requeue themselves, so the listener retries about every 3 seconds until it
            // binds or is disposed.
            try
            {
                // NOTE: it is possible for this thread to wakeup after dispose
                // has been called - in that case the listener is not restarted.
                Thread.Sleep(TimeSpan.FromSeconds(3.0));
                lock (LifetimeMutex)
                {
                    if (false == Disposed)
                    {
                        Restart();
                    }
                }
            }
            catch (Exception e)
            {
                logger_.LogError("Failed to restart listener ({0}).",
                    e.Message);

                if (false == Disposed)
                {
                    ThreadPool.QueueUserWorkItem(QueuedRestart);
                }
            }
        }

        private void Restart()
        {
            try
            {
                // Close any previous socket first so that it releases the port before a new socket
                // binds it.
                if (socket_ != null)
                {
                    socket_.Close();
                    socket_ = null;
                }

                // The socket is IPv4 only, so an IPv6 interfaceAddr fails at Bind.
                socket_ = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                socket_.Bind(new IPEndPoint(interfaceAddr_, port_));
                socket_.Listen(queueSize_);

                address_ = (IPEndPoint)socket_.LocalEndPoint;
                if (address_.Address.Equals(IPAddress.Any))
                {
                    address_.Address = NetworkServices.ResolveToAddress(Dns.GetHostName(), AddressFamily.InterNetwork);
                }
                // Store the port the socket actually got so that later restarts rebind the same
                // one. For example, StartListening with port 0 lets the system pick a port such as
                // 51234, and every QueuedRestart after that binds 51234 rather than a new random
                // port.
                port_ = address_.Port;

                // Ready to start accepting connections.
                BeginAccept.Simulate();
                socket_.BeginAccept(OnConnection, null);
                logger_.LogDebug("Listener started on port {0}", port_);
            }
            catch (Exception e)
            {
                // Leave socket_ null on failure so that StartListening's already-listening check
                // passes and a later call can try again.
                if (socket_ != null)
                {
                    socket_.Close();
                    socket_ = null;
                }
                // pass this up so that the first timer trying to start the listener will most likely fail
                // because the socket might be locked still after the user closed this
                throw e;
            }
        }

        private void ConnectHandler(object state)
        {
            Socket socket = state as Socket;
            if (null != connectHandler_)
            {
                // If the handler returns normally, it takes ownership of the connection. If it
                // throws, the connection is disposed here.
                TcpSocket connection = new TcpSocket(socket);

                try
                {
                    connectHandler_(connection);
                }
                catch (Exception e)
                {
                    connection.Dispose();
                    logger_.LogWarning("ConnectHandler detected exception: {0}", e);
                }
            }
        }

        /// <summary>
        /// Invoked when a new connection has been made.
        /// </summary>
        private TcpConnectionHandler connectHandler_;

        /// <summary>
        /// Queue size for the listener.
        /// </summary>
        private int queueSize_;

        /// <summary>
        /// The socket being listened on.
        /// </summary>
        private Socket socket_;

        /// <summary>
        /// The address being listened on.
        /// </summary>
        private IPEndPoint address_;

        /// <summary>
        /// Address for this listener to listen on - determines interface.
        /// </summary>
        private IPAddress interfaceAddr_;

        /// <summary>
        /// Port for this listener to listen on.
        /// </summary>
        private int port_;

        /// <summary>
        /// Logger used for listener diagnostics.
        /// </summary>
        private static ClassLogger logger_ = new ClassLogger(false, LogStream.POD);
    }
}
