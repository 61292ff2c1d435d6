#region Using directives

using System;
using System.IO;
using System.Threading;
using System.Net;
using System.Net.Sockets;

using GardaZo.POD.Logging;
using GardaZo.POD.Streams;

#endregion

namespace GardaZo.POD.Net.TCP
{
	/// <summary>
	/// Provides and abstraction for a TCP socket which may be open, closed or listening. 
	/// </summary>
	/// <remarks>
	/// Any instantiated TcpSocket must be disposed of once all interaction with it has finished.
	/// </remarks>
	public class TcpSocket : DisposableObject, IStream
	{
		#region TCP stream reader
		/// <summary>
		/// One asynchronous read of between minBytesToRead and maxBytesToRead bytes. An instance
		/// can be begun only once.
		/// </summary>
		internal class TcpSocketReadOperation : IStreamReadOperation
		{
			private static Logger logger_ = new ClassLogger(false, LogStream.POD);
			
			private ByteArray buffer_ = null;
			
			private int bytesRead_ = 0;
			private int minBytesToRead_;
			private int maxBytesToRead_;

			private TcpSocket socket_ = null;
			private EventHandler readCompleteHandler_ = null;
			
			private IAsyncResult asyncResult_ = null;
			
			private object lockObject_ = new object();
			private bool isComplete_ = false;
			private bool started_ = false;
			
			public TcpSocketReadOperation(TcpSocket socket)
			{
				socket_ = socket;
			}
			
			public bool WaitForCompletion(TimeSpan timeout)
			{
				DateTime now = RealTimeClock.Now;
				DateTime endTime = now.Add(timeout);
				
				// This polls every 50 ms until a receive has been issued or the read has finished.
				// The wait is not bounded by timeout.
				while(!started_ && !isComplete_)
				{
					Thread.Sleep(TimeSpan.FromSeconds(0.05));
				}
				
				while(!isComplete_ && RealTimeClock.Now < endTime)
				{
					// The remainder is recomputed each pass, so the total wait stays within
					// timeout.
					TimeSpan pollTimeout = endTime - RealTimeClock.Now;
					
					if (pollTimeout >= TimeSpan.Zero)
					{
						WaitHandle handle;
						lock(lockObject_)
						{
							// Each StartRead replaces asyncResult_, so the handle is read under
							// the lock. The handle only covers the current receive; the loop then
							// rechecks isComplete_ and picks up the next one.
							handle = asyncResult_.AsyncWaitHandle;
						}
						handle.WaitOne(pollTimeout, false);
					}
				}
				
				return isComplete_;
			}
			
			public void Begin(int minBytesToRead, int maxBytesToRead, EventHandler completionHandler)
			{
				lock(lockObject_)
				{
					// A null buffer marks an operation that has not begun, so a second Begin
					// throws.
					if (null == buffer_)
					{
						// The synchronous Read below uses a zero timeout, which makes a single
						// poll pass. Data already waiting can therefore complete the read with no
						// asynchronous receive.
						bytesRead_ = 0;
						minBytesToRead_ = minBytesToRead;
						maxBytesToRead_ = maxBytesToRead;
						readCompleteHandler_ = completionHandler;

						// Create our buffer for this read
						buffer_ = new ByteArray(maxBytesToRead_);

						// try to read the minimum amount of data that we need
						bytesRead_ += socket_.Read(buffer_, 0, minBytesToRead, maxBytesToRead, TimeSpan.Zero);

						// if we didn't get everything we need we must wait for read notification.
						if (bytesRead_ < minBytesToRead)
						{
							// BeginReceive is always issued from a thread-pool thread. Other
							// callers hand it off with QueueUserWorkItem.
							if (System.Threading.Thread.CurrentThread.IsThreadPoolThread)
							{
								StartRead();
							}
							else
							{
								System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(StartNewRead));
							}
						}
						else // complete
						{
							Complete();
							
							if (null != readCompleteHandler_)
							{
								// The handler is queued rather than called inline, so it never
								// runs while Begin holds lockObject_ or BeginRead holds
								// LifetimeMutex.
								System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(ExecuteHandler));
							}
						}
					}
					else
					{
						throw new NotSupportedException("Attempt to call Begin() twice.");
					}
				}
			}
			
			public ByteArray End()
			{
				// End blocks with no overall limit, waiting 10 seconds at a time until the read
				// completes.
				if (!isComplete_)
				{
					while(!WaitForCompletion(TimeSpan.FromSeconds(10)))
					{
					}
				}
				
				// The result is a copy of the bytes received. If the peer closed or the receive
				// failed, it can be shorter than the minimum.
				return buffer_.SubArray(0, bytesRead_);
			}
			
			private void OnReadComplete(IAsyncResult result)
			{
				try
				{
					// Once the socket is disposed, the Socket property throws
					// ObjectDisposedException. The catch below turns that into end of stream.
					int newBytesRead = socket_.Socket.EndReceive(result);

					// A zero-byte receive means the peer has closed its sending side.
					if (newBytesRead > 0)
					{
						bytesRead_ += newBytesRead;

						if (bytesRead_ < minBytesToRead_)
						{
							// We got some bytes but not enough, invoke a new read
							try
							{
								StartRead();
							}
							catch
							{
								CompleteAndEndStream();
							}
						}
						else  // complete
						{
							Complete();
						}
					}
					else
					{
						CompleteAndEndStream();
					}
				}
				catch
				{
					// Any failure completes the operation and marks end of stream, so waiters and
					// End do not block forever.
					CompleteAndEndStream();
				}
				finally
				{
					if (isComplete_)
					{
						if (null != readCompleteHandler_)
						{
							// A receive that completes synchronously runs this callback on the
							// thread inside StartRead, which still holds lockObject_. Queuing the
							// handler keeps it off that thread.
							if (result.CompletedSynchronously)
							{
								System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(ExecuteHandler));
							}
							else
							{
								ExecuteHandler(null);
							}
						}
					}
				}
			}
			
			private void ExecuteHandler(object state)
			{
				try
				{
					readCompleteHandler_(this, null);
				}
				catch(Exception ex)
				{
					logger_.LogWarning("Completion handler threw exception: {0}", ex);
				}
			}

			private void StartRead()
			{
				lock(lockObject_)
				{
					try
					{
						// The receive fills the remaining space. For example, with max 100 and 30
						// already read, up to 70 bytes are received at offset 30.
						asyncResult_ = socket_.Socket.BeginReceive(buffer_.Bytes, bytesRead_, maxBytesToRead_ - bytesRead_, SocketFlags.None, new AsyncCallback(OnReadComplete), null);
						// asyncResult_ is assigned before started_ is set, so WaitForCompletion
						// never reads a null result once it leaves its first loop.
						started_ = true;
					}
					catch(Exception e)
					{
						logger_.LogError("Unexpected Exception - {0}", e);
						// started_ is set on failure too, so WaitForCompletion's first loop can
						// exit.
						started_ = true;
						CompleteAndEndStream();
						if (null != readCompleteHandler_)
						{
							// This handler runs inline on the calling thread while lockObject_ is
							// held.
							readCompleteHandler_(this, null);
						}
					}
				}
			}
			
			void StartNewRead(object context)
			{
				StartRead();
			}
			
			private void Complete()
			{
				isComplete_ = true;
			}
			
			private void CompleteAndEndStream()
			{
				isComplete_ = true;
				// This marks the owning socket's end of stream, which makes later synchronous
				// Reads stop at once.
				socket_.endOfPeerStream_ = true;
			}
		}
		#endregion

		#region Private Members
		/// <summary>
		/// Maximum number of bytes to read (0x00010000 / 64Kb)
		/// </summary>
		private const int MaxReadSize = 0x00010000; // 64kb

		/// <summary>
		/// Underlying <seealso cref="Socket"/> object.
		/// </summary>
		private System.Net.Sockets.Socket socket_ = null;
		/// <summary>
		/// Indicates closed connection status.
		/// </summary>
		private bool endOfPeerStream_ = false;
		/// <summary>
		/// <seealso cref="object"/> used to synchronise read operations.
		/// </summary>
		private object readMutex_ = new object();
		/// <summary>
		/// <seealso cref="object"/> used to synchronise write operations.
		/// </summary>
		private object writeMutex_ = new object();
		#endregion

		#region Constructor
		/// <summary>
		/// Initializes a new instance of <see cref="TcpSocket">TCPSocket</see> class.
		/// </summary>
		public TcpSocket()
		{
			// An IPv4 TCP socket, blocking until Connect switches it to non-blocking.
			socket_ = new Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
			socket_.Blocking = true;
		}

		/// <summary>
		/// Initializes a new instance of <see cref="TcpSocket">TCPSocket</see> class attached to an existing 
		/// <see cref="System.Net.Sockets.Socket">.Net Socket</see> object.
		/// </summary>
		/// <param name="socket">An existing <see cref="System.Net.Sockets.Socket">.Net Socket</see> object to be used by the new instance.</param>
		/// <remarks>
		/// If the supplied socket is non-null then this object uses the existing socket for all operations and the 
		/// socket blocking behaviour is set to not blocking.
		/// </remarks>
		public TcpSocket(Socket socket)
		{
			socket_ = socket;
			// An existing socket is made non-blocking, because Read and Write poll before each
			// Receive or Send.
			socket_.Blocking = false;
		}
		#endregion

		#region Protected Methods
		/// <summary>
		/// Called when the actual dispose operation is deterministically called.
		/// </summary>
		/// <remarks>
		/// Classes may override this method to provide class specific dispose. Unmanaged resources are always released but managed
		/// resources may not be because they may have garbage collected since the dispose call.
		/// </remarks>
		protected override void OnDispose ()
		{
			try
			{
				// The flag is set first, so reads stop looping even if Shutdown throws, for
				// example on an unconnected socket. Failures are swallowed so that Close still
				// runs.
				endOfPeerStream_ = true;
				socket_.Shutdown(SocketShutdown.Both);
			}
			catch{}

			try
			{
				socket_.Close();
			}
			catch{}
		}
		#endregion

		#region Properties
		/// <summary>
		/// Gets the local <i>end point</i> used for this connection.
		/// </summary>
		public IPEndPoint LocalEndPoint
		{
			// Before the socket is bound, LocalEndPoint is null and so is the result.
			get {ThrowOnDisposed(); return socket_.LocalEndPoint as IPEndPoint;}
		}
		
		/// <summary>
		/// Gets the remote <i>end point</i> for the current connection.
		/// </summary>
		public IPEndPoint RemoteEndPoint
		{
			get {ThrowOnDisposed(); return socket_.RemoteEndPoint as IPEndPoint;}
		}

		/// <summary>
		/// Gets the underlying <see cref="System.Net.Sockets.Socket">Socket</see> object for this connection.
		/// </summary>
		/// <remarks>Use this to interface TCPSocket with other socket operations.</remarks>
		public System.Net.Sockets.Socket Socket
		{
			get {ThrowOnDisposed(); return socket_;}
		}
		
		/// <summary>
		/// Gets buffer size to be used when writing data.
		/// </summary>
		/// <remarks>This is set only on the underlying socket. All read and writes on the socket are not subject to the
		/// specified limits.</remarks>
		public int SendBufferSize
		{
			// LifetimeMutex keeps this from racing Dispose.
			get {lock(LifetimeMutex) {ThrowOnDisposed(); return socket_.SendBufferSize;}}
			set
			{
				lock(LifetimeMutex)
				{
					// The value is validated before the disposed check, so a bad value throws
					// ArgumentOutOfRangeException even after disposal.
					if (value < 1)
					{
						throw new ArgumentOutOfRangeException("SendBufferSize", "must be 1 or greater");
					}
					ThrowOnDisposed(); 
					socket_.SendBufferSize = value;
				}
			}
		}
		
		/// <summary>
		/// Gets buffer size to be used when reading data.
		/// </summary>
		/// <remarks>This is set only on the underlying socket. All read and writes on the socket are not subject to the
		/// specified limits.</remarks>
		public int ReceiveBufferSize
		{
			get {lock(LifetimeMutex) {ThrowOnDisposed(); return socket_.ReceiveBufferSize;}}
			set
			{
				lock(LifetimeMutex)
				{
					if (value < 1)
					{
						throw new ArgumentOutOfRangeException("ReceiveBufferSize", "must be 1 or greater");
					}
					ThrowOnDisposed(); 
					socket_.ReceiveBufferSize = value;
				}
			}
		}
		#endregion

		#region Methods
		/// <summary>
		/// Makes a TCP connection to a specified remote connection.
		/// </summary>
		/// <param name="ipAddrOrDnsName">Either an IP address, as dotted quad, or a host name for the endpoint to connect to.</param>
		/// <param name="port">Numeric TCP port to be used for connection.</param>
		public void Connect(string ipAddrOrDnsName, int port)
        {
			if (null == ipAddrOrDnsName)
			{
				throw new ArgumentNullException("ipAddrOrDnsName", "cannot be null");
			}
			
			// Try to convert string to an IPAddress first.
			IPAddress addr = NetworkServices.ResolveToAddress(ipAddrOrDnsName, AddressFamily.InterNetwork);

			// A null result means no IPv4 address was found, and it is reported as an
			// ArgumentException rather than a SocketException.
			if (null != addr)
			{
				Connect(new IPEndPoint(addr, port));
			}
			else
			{
				throw new ArgumentException("unable to resolve hostname to an IPv4 address", "ipAddrOrDnsName");
			}
        }
		 
	        
		/// <summary>
		/// Makes a TCP connection to a specified remote connection.
		/// </summary>
		/// <param name="endPoint">Network <see cref="System.Net.EndPoint">endpoint</see> to connect to.</param>
		public void Connect(IPEndPoint endPoint)
		{
			if (null == endPoint)
			{
				throw new ArgumentNullException("endPoint", "connection address cannot be null");
			}
				
			lock (LifetimeMutex)
			{
				ThrowOnDisposed();
				// Connect blocks while holding LifetimeMutex, so a concurrent Dispose waits until
				// the connect succeeds or fails.
				socket_.Connect(endPoint);
				// After connecting, the socket is non-blocking, and Read and Write rely on Poll.
				socket_.Blocking = false;
			}
		}

		#region Write methods
		/// <summary>
		/// Synchronously sends all bytes in a buffer.
		/// </summary>
		/// <param name="buffer"><see cref="ByteArray"/> containing bytes to send.</param>
		/// <returns>Number of bytes sent.</returns>
		/// <remarks>
		/// This method will block until all bytes are sent. For more implex write semantics, use this method's overloaded cousins.
		/// </remarks>
		/// <exception cref="SocketException">An error occurred when accessing the socket.</exception>
		/// <exception cref="ArgumentNullException"><paramref name="buffer">buffer</paramref> is a null reference</exception>
		public int Write(ByteArray buffer)
		{
			if (null == buffer)
			{
				throw new ArgumentNullException("buffer", "cannot be null");
			}
			// TimeSpan.MaxValue is clamped to 20 days by the overload below.
			return Write(buffer, 0, buffer.Count, TimeSpan.MaxValue);
		}
		
		/// <summary>
		/// Synchronously sends a number of bytes in a buffer.
		/// </summary>
		/// <param name="buffer"><see cref="ByteArray"/> containing bytes to send.</param>
		/// <param name="timeout">Maximum <see cref="TimeSpan"/> to spend attempting to complete this operation.</param>
		/// <returns>Number of bytes sent.</returns>
		/// <remarks>
		/// <para>This method will block until all bytes are sent. For more complex write semantics, use this method's overloaded cousins.</para>
		/// </remarks>
		/// <exception cref="SocketException">An error occurred when accessing the socket.</exception>
		/// <exception cref="ArgumentNullException"><paramref name="buffer">buffer</paramref> is a null reference</exception>
		public int Write(ByteArray buffer, TimeSpan timeout)
		{
			if (null == buffer)
			{
				throw new ArgumentNullException("buffer", "cannot be null");
			}
			return Write(buffer, 0, buffer.Count, timeout);
		}

		/// <summary>
		/// Synchronously sends a number of bytes in a buffer.
		/// </summary>
		/// <param name="buffer"><see cref="ByteArray"/> containing bytes to send.</param>
		/// <param name="index">Offset into array of the first byte to send.</param>
		/// <param name="count">Number of bytes to send.</param>
		/// <param name="timeout">Maximum <see cref="TimeSpan"/> to spend attempting to complete this operation.</param>
		/// <returns>Number of bytes sent.</returns>
		/// <remarks>
		/// <para>This method will block until all bytes are sent or <paramref name="timeout">timeout</paramref> expires.</para>
		/// <para><b>Note : </b>Timeout precision is at a microsecond level.</para>
		/// <para><b>WARNING : </b>This method will not operate correctly in a multithreaded environment.</para>
		/// </remarks>
		/// <exception cref="SocketException">An error occurred when accessing the socket.</exception>
		/// <exception cref="ArgumentNullException"><paramref name="buffer">buffer</paramref> is a null reference</exception>
		/// <exception cref="ArgumentException">The combination of <paramref name="index">index</paramref> 
		/// and <paramref name="count">count</paramref> create a read area outside the buffer.</exception>
		/// <exception cref="ArgumentException"><paramref name="index">index</paramref> is negative.</exception>
		/// <exception cref="ArgumentOutOfRangeException"><paramref name="timeout">timeout</paramref> attribute less than zero.</exception>
		public int Write(ByteArray buffer, int index, int count, TimeSpan timeout)
		{
			if (null == buffer)
			{
				throw new ArgumentNullException("buffer", "cannot be null");
			}
			if (index < 0)
			{
				throw new ArgumentException("index must be >= 0", "index");
			}
			if (index+count > buffer.Count)
			{
				throw new ArgumentException("buffer size too small", "buffer");
			}
			if (count < 0)
			{
				throw new ArgumentException("write count must be >= 0", "count");
			}
			if (timeout < TimeSpan.Zero)
			{
				throw new ArgumentOutOfRangeException("timeout", "must be 0 secs or more");
			}
			if (timeout > TimeSpan.FromDays(20))
			{
				// Monitor.TryEnter rejects timeouts above Int32.MaxValue milliseconds, about 24.8
				// days. 20 days is 1,728,000,000 ms, which fits.
				timeout = TimeSpan.FromDays(20);
			}

			int bytesWritten = 0;
			bool isTimedOut = false;
			
			// 250000 µs is a quarter of a second per poll.
			int pollingPeriodInMics = 250000;
			
			if (pollingPeriodInMics > timeout.TotalMilliseconds * 1000)
			{
				// The cast applies before the multiply, so sub-millisecond parts are dropped. For
				// example, 2.7 ms gives 2000 µs, and anything under 1 ms gives a zero-length poll.
				pollingPeriodInMics = (int)timeout.TotalMilliseconds * 1000;
			}
			
			DateTime timeOutTime = DateTime.Now;

			// We need to let everyone have a go!
			// We try our best to ensure that we break the monitor by the timeout period
			// anyway!
			if (Monitor.TryEnter(writeMutex_, timeout))
			{
				try
				{
					// First Check that socket is even connected...
					lock(LifetimeMutex) 
					{
						ThrowOnDisposed();
						if (!socket_.Connected)
						{
							throw new SocketException((int)SocketError.ConnectionAborted);
						}
					}

					while (bytesWritten < count && !isTimedOut)
					{
						int bytesPending;

						// Block while we are doing read/write operations
						// It is a bit spiky though - hmmm - it should just be write ones that block...
						lock(LifetimeMutex) 
						{
							ThrowOnDisposed();
							if (!socket_.Connected)
							{
								throw new SocketException((int)SocketError.ConnectionAborted);
							}
							
							// Each send is capped at SendBufferSize. For example, 20000 pending
							// bytes with an 8192-byte buffer go out 8192 at a time.
							bytesPending = count-bytesWritten;
							
							if (bytesPending > socket_.SendBufferSize)
							{
								bytesPending = socket_.SendBufferSize;
							}
						}

						// Poll and Send run without LifetimeMutex, so Dispose is not held up while
						// a write waits.
						if (socket_.Poll(pollingPeriodInMics, SelectMode.SelectWrite))
						{
							int thisWrite = socket_.Send(buffer.Bytes, index+bytesWritten, bytesPending, SocketFlags.None);
							
							bytesWritten += thisWrite;
							
							// A zero-byte send is treated as an aborted connection.
							if (0 == thisWrite)
							{
								throw new SocketException((int)SocketError.ConnectionAborted);
							}
						}
						// The timeout is checked after each pass, so a write can run up to one
						// poll period past it and return a partial count.
						if ((DateTime.Now - timeOutTime) > timeout)
						{
							isTimedOut = true;
						}
					}
				}
				finally
				{
					Monitor.Exit(writeMutex_);
				}
			}
			
			// This can be less than count on timeout, or 0 if the write mutex was not obtained.
			return bytesWritten;
		}

		/// <summary>
		/// Shut the connection down.
		/// </summary>
		/// <remarks>After calling this method the TCP connection is unusable for writing but may still be used for reading.
		/// Once EndWrite has been called Write function cannot be called again.</remarks>
		public void EndStream()
		{
			ThrowOnDisposed();
			// Only sending is shut down. Reads continue, and the peer sees a zero-byte receive.
			socket_.Shutdown(System.Net.Sockets.SocketShutdown.Send);
		}
		#endregion

		#region Read methods
		#region Synchronous read code

		/// <summary>
		/// Synchronously read a certain number of bytes.
		/// </summary>
		/// <param name="buffer">A <see cref="ByteArray">ByteArray</see> into which the read data is placed.</param>
		/// <param name="index">Offset into <paramref name="buffer">buffer</paramref> at which to put read data.</param>
		/// <param name="count">Number of byte to read.</param>
		/// <param name="timeout">Maximum <see cref="TimeSpan">TimeSpan</see> to spend waiting for the read to complete.</param>
		/// <returns>Number of bytes read (may be less than <paramref name="count">count</paramref> if stream has closed).</returns>
		public int Read(ByteArray buffer, int index, int count, TimeSpan timeout)
		{
			// The minimum and maximum are both count, so the read stops only at count bytes,
			// timeout or end of stream.
			return Read(buffer, index, count, count, timeout);
		}

		/// <summary>
		/// Synchronously read at least a minimum amount of data from the TCP connection.
		/// </summary>
		/// <param name="buffer">A <see cref="ByteArray">ByteArray</see> into which the read data is placed.</param>
		/// <param name="index">Offset into <paramref name="buffer">buffer</paramref> at which to put read data.</param>
		/// <param name="minCount">Minimum number of byte to read.</param>
		/// <param name="maxCount">Maximum number of bytes to  read.</param>
		/// <param name="timeout">Maximum <see cref="TimeSpan">TimeSpan</see> to spend waiting for the read to complete.</param>
		/// <returns>Number of bytes read.</returns>
		/// <remarks>
		/// <para>This method will block until at least <paramref name="minCount">minCount</paramref> bytes have been read, but
		/// never more than the maximum amount specified.</para>
		/// <para><b>Note : </b>Timeout precision is at a microsecond level.</para>
		/// <para><b>WARNING : </b>This method will not operate correctly in a multithreaded environment.</para>
		/// </remarks>
		/// <exception cref="ArgumentNullException"><paramref name="buffer">buffer</paramref> is a null reference</exception>
		/// <exception cref="ObjectDisposedException">TCP Socket has been disposed.</exception>
		/// <exception cref="SocketException">An error occurred when accessing the socket.</exception>
		/// <exception cref="ArgumentException">The combination of <paramref name="index">index</paramref>
		/// and <paramref name="maxCount"><i>maxmumCount</i></paramref> create a read area outside the buffer.</exception>
		/// <exception cref="ArgumentOutOfRangeException"><paramref name="index">index</paramref> is negative.</exception>
		/// <exception cref="ArgumentOutOfRangeException"><paramref name="minCount">minCount</paramref> attribute less than zero.</exception>
		/// <exception cref="ArgumentOutOfRangeException"><paramref name="maxCount">maxCount</paramref> attribute less than 
		/// <paramref name="minCount">minmumCount</paramref>.</exception>
		/// <exception cref="ArgumentOutOfRangeException"><paramref name="timeout">timeout</paramref> attribute less than zero.</exception>
		public int Read(ByteArray buffer, int index, int minCount, int maxCount, TimeSpan timeout)
		{
			// Parameter checking
			if (null == buffer)
			{
				throw new ArgumentNullException("buffer");
			}
			
			if (index < 0)
			{
				throw new ArgumentOutOfRangeException("index", index, "index must be >= 0");
			}
			
			// Room for maxCount bytes is required, even though fewer may be read.
			if (index+maxCount > buffer.Count)
			{
				throw new ArgumentException("buffer size too small", "buffer");
			}
			
			if (minCount < 0)
			{
				throw new ArgumentOutOfRangeException("minCount", minCount, "min count must be >= 0");
			}
			
			if (maxCount < minCount)
			{
				throw new ArgumentOutOfRangeException("maxCount", maxCount, "max count must be >= minCount");
			}
			
			if (timeout < TimeSpan.Zero)
			{
				throw new ArgumentOutOfRangeException("timeout", timeout.TotalSeconds, "timeout must be 0 secs or more");
			}
			
			if (timeout > TimeSpan.FromDays(20))
			{
				timeout = TimeSpan.FromDays(20);
			}

			int bytesRead = 0;
			bool isTimedOut = false;
			
			int pollingPeriodInMics = 250000;
			
			if (pollingPeriodInMics > timeout.TotalMilliseconds * 1000)
			{
				// As in Write, the cast truncates to whole milliseconds before converting to
				// microseconds.
				pollingPeriodInMics = (int)timeout.TotalMilliseconds * 1000;
			}
			
			DateTime timeOutTime = DateTime.Now;

			// If we can't get the lock right away timeout
			if (Monitor.TryEnter(readMutex_, timeout))
			{
				try
				{
					ThrowOnDisposed();   // Object is locked for delete operations

					// The loop stops once minCount is reached. A single Receive can return up to
					// maxCount, so the result may exceed minCount.
					while (bytesRead < minCount && !isTimedOut && !endOfPeerStream_)
					{
						ThrowOnDisposed();   // Object is locked for delete operations
						
						try
						{
							// Only read from the stream while we are Poll()ing ok.
							int bytesPending = maxCount-bytesRead;
							
							if (bytesPending > MaxReadSize)
							{
								// Each receive is capped at 65536 bytes.
								bytesPending = MaxReadSize;
							}
							
							// Poll also reports readable after the peer closes. Receive then
							// returns 0, which ends the stream.
							if (socket_.Poll(pollingPeriodInMics, SelectMode.SelectRead))
							{
								int thisRead = socket_.Receive(buffer.Bytes, index+bytesRead, bytesPending, SocketFlags.None);
				
								bytesRead += thisRead;
				
								if (0 == thisRead)
								{
									endOfPeerStream_ = true;
								}
							}
						}
						catch(SocketException ex)
						{
							switch(ex.SocketErrorCode)
							{
								// Connection-level errors end the stream. The caller gets fewer
								// than minCount bytes, and EndOfStream becomes true.
								case SocketError.NetworkDown:
								case SocketError.NetworkReset:
								case SocketError.ConnectionAborted:
								case SocketError.ConnectionReset:
								case SocketError.NotConnected:
								case SocketError.Shutdown:
								case SocketError.HostDown:
								case SocketError.Disconnecting:
									endOfPeerStream_ = true;
									break;
									
								// It's enough to wait for it to become readable 
								case SocketError.Interrupted:
								// On a non-blocking socket, these errors mean polling again on the
								// next pass.
								case SocketError.WouldBlock:
									break;
									
								default:
									// Other errors propagate, and the finally block still releases
									// readMutex_.
									throw;
							}
						}

						if ((DateTime.Now - timeOutTime) >= timeout)
						{
							// A zero timeout always gives exactly one pass, which is what
							// TcpSocketReadOperation.Begin relies on.
							isTimedOut = true;
						}
					}
				}
				finally
				{
					Monitor.Exit(readMutex_);
				}
			}
			
			return bytesRead;
		}
		
		/// <summary>
		/// Synchronously read a certain number of bytes from the TCP connection into a new <see cref="ByteArray">byte array</see>.
		/// </summary>
		/// <param name="count">Number of bytes to read. The number of bytes actually read will never be larger.</param>
		/// <param name="timeout">Maximum <see cref="TimeSpan">TimeSpan</see> to spend waiting for the read to complete.</param>
		/// <returns>Number of bytes read.</returns>
		/// <remarks>
		/// <para>This method will block until <paramref name="count">count</paramref> bytes have been read or the time out expires. The
		/// return byte array is always <i>count</i> bytes long.</para>
		/// <para><b>Note : </b>Timeout precision is at a microsecond level.</para>
		/// <para><b>WARNING : </b>This method will not operate correctly in a multithreaded environment.</para>
		/// </remarks>
		/// <exception cref="ArgumentOutOfRangeException">count is negative</exception>
		/// <exception cref="ObjectDisposedException">TCP Socket has been disposed.</exception>
		public ByteArray Read(int count, TimeSpan timeout)
		{
			if (count < 0)
			{
				throw new ArgumentOutOfRangeException("count", "must be 0 or greater");
			}
			
			ByteArray arr = new ByteArray(count);

			int bytesRead = Read(arr, 0, count, timeout);
			
			if (bytesRead == arr.Count)
			{
				// A full read is returned without copying.
				return arr;
			}
			else
			{
				// On timeout or end of stream, only the bytes actually read are returned.
				return arr.SubArray(0, bytesRead);
			}
		}
		#endregion // Synchronous read code
		
		#region Untested IStream Interface
		/// <summary>
		/// Start an async read for one or more bytes.
		/// </summary>
		/// <param name="bytes">Number of bytes to try and read.</param>
		/// <remarks><paramref name="bytes">bytes</paramref> returned by the read operation may be less than requested.</remarks>
		public IStreamReadOperation BeginRead(int bytes)
		{
			return BeginRead(bytes, null);
		}
		
		/// <summary>
		/// Start an asynch read for one or more bytes.
		/// </summary>
		/// <param name="bytes">Number of bytes to try and read.</param>
		/// <param name="readCompleteHandler"><see cref="EventHandler"/> to be called once read operation complete.</param>
		/// <remarks>The number of bytes read by the operation may be less than requested.</remarks>
		public IStreamReadOperation BeginRead(int bytes, EventHandler readCompleteHandler)
		{
			// Begin runs its initial zero-timeout Read under LifetimeMutex, so Dispose waits for
			// it.
			lock(LifetimeMutex)
			{
				ThrowOnDisposed();
				TcpSocketReadOperation operation = new TcpSocketReadOperation(this);
				
				// Since minimum equals maximum, the operation completes only when all bytes
				// arrive, the stream ends or the receive fails.
				operation.Begin(bytes, bytes, readCompleteHandler);
				
				return operation;
			}
		}
		
		/// <summary>
		/// Start an asynch read for a range of bytes.
		/// </summary>
		/// <param name="minBytes">Minimum number of bytes to try and read.</param>
		/// <param name="maxBytes">Maximum number of bytes to try and read.</param>
		/// <param name="readCompleteHandler"><see cref="EventHandler"/> to be called once read operation complete.</param>
		/// <remarks>The number of bytes read by the operation may be less than the minimum requested.</remarks>
		public IStreamReadOperation BeginRead(int minBytes, int maxBytes, EventHandler readCompleteHandler)
		{
			lock(LifetimeMutex)
			{
				ThrowOnDisposed();
				TcpSocketReadOperation operation = new TcpSocketReadOperation(this);
				
				operation.Begin(minBytes, maxBytes, readCompleteHandler);
				
				return operation;
			}
		}
		
		/// <summary>
		/// Indicates the other end of the connection has stopped sending.
		/// </summary>
		/// <remarks><see langword="true"/> means there is nothing further to be read from the stream.</remarks>
		public bool EndOfStream
		{
			// Once set, the flag is never cleared.
			get {ThrowOnDisposed(); return endOfPeerStream_;}
		}
		
		/// <summary>
		/// Gets a wrapper class allowing TcpSocket stream to be used as framework <see cref="System.IO.Stream">Stream</see>.
		/// </summary>
		public System.IO.Stream GetFrameworkStream()
		{
			return new FrameworkStream(this);
		}
		#endregion
		#endregion // Read methods
		
		#endregion
	}
}
