using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using GardaZo.POD.Logging;

namespace GardaZo.POD.Net.UDP
{
    /// <summary>
    /// Provides an interface to perform asynchronous reads on UDP sockets.
    /// </summary>
    public class DatagramReadOperation : IMessageReadOperation, IAsyncOperation
    {
        /// <summary>
        /// Initializes a new read operation for a specified socket.
        /// </summary>
        /// <param name="socket">The socket to operate on. 
        /// This class takes ownership of the socket lifetime and will either keep a reference
        /// open as long as the class instance is alive or will release the socket when this
        /// operation is complete. The socket will cease to be valid after either Wait()
        /// ends or Begin() is called on this instance.</param>
        public DatagramReadOperation(Socket socket)
        {
            // The instance holds this reference until Complete() drops it; nothing here closes the
            // socket.
            socket_ = socket;
        }

        /// <summary>
        /// Waits until the asynchronous operation finishes.
        /// </summary>
        public bool WaitForCompletion(TimeSpan timeout)
        {
            // The deadline uses RealTimeClock, so a change to its Delta during the wait moves the
            // deadline too.
            DateTime start = RealTimeClock.Now;
            DateTime end = start.Add(timeout);

            while (!isComplete_ && RealTimeClock.Now < end)
            {
                // The socket may close while we are waiting on it, in which case
                // the wait handle might never fire. So we wait with a timeout and
                // only until the end time provided. If Wait fails because the socket
                // has closed, the complete flag should be set to true soon thereafter.
                TimeSpan remainingTime = end - RealTimeClock.Now;
                // Time can pass after the loop check, so the remaining span may already be
                // negative; WaitOne would reject a negative span other than infinite.
                if (remainingTime >= TimeSpan.Zero)
                {
                    // Complete() clears asyncResult_ under this lock, so reading it here sees
                    // either the live result or null.
                    lock (lockObject_)
                    {
                        // Now that we are in synch with the async callback thread,
                        // make sure the socket is set to prevent exception.
                        if (asyncResult_ != null)
                        {
                            try
                            {
                                // A signal here ends the wait early; the loop then relies on
                                // isComplete_, not on the handle.
                                asyncResult_.AsyncWaitHandle.WaitOne(remainingTime, false);
                            }
                            catch
                            {
                                // Wait can fail if socket is closed.
                            }
                        }
                    }
                }
            }

            return isComplete_;
        }

        /// <summary>
        /// Start reading asynchronously from the socket.
        /// </summary>
        /// <param name="maxBytes">Max bytes to read before completion.</param>
        /// <param name="completionHandler">Callback to invoke when the read is completed.</param> 
        public void Begin(int maxBytes, EventHandler completionHandler)
        {
            // A zero or negative size would produce an empty or invalid receive buffer.
            if (maxBytes <= 0)
            {
                throw new ArgumentOutOfRangeException("maxBytes", "must be greater than 0");
            }

            lock (lockObject_)
            {
                // A non-null buffer_ marks that Begin already ran, so a second call throws even
                // after the read has completed.
                if (null == buffer_)
                {
                    bytesRead_ = 0;
                    bytesToRead_ = maxBytes;
                    readCompleteHandler_ = completionHandler;
                    buffer_ = new ByteArray(bytesToRead_);

                    // BeginReceiveFrom needs an endpoint by reference; the sender address is never
                    // used.
                    EndPoint dummy = new IPEndPoint(IPAddress.Any, 0);

                    // Start reading.
                    asyncResult_ = socket_.BeginReceiveFrom(
                        buffer_.Bytes, bytesRead_, (bytesToRead_ - bytesRead_),
                        SocketFlags.None, ref dummy, OnReadComplete, null);
                }
                else
                {
                    throw new NotSupportedException("attempt to call Begin() twice");
                }
            }
        }

        /// <summary>
        /// Called to end the read and retrieve any read results.
        /// </summary>
        /// <returns>Returns the data in the asynchronous operation.</returns>
        public ByteArray End()
        {
            if (!isComplete_)
            {
                // End blocks until completion, re-waiting in 10-second slices with no overall
                // limit.
                while (!WaitForCompletion(TimeSpan.FromSeconds(10.0)))
                {
                }
            }

            // Only the received bytes are returned; a failed or empty read yields a zero-length
            // array.
            return buffer_.SubArray(0, bytesRead_);
        }

        /// <summary>
        /// Called when the asynchronous read is complete.
        /// </summary>
        /// <param name="result">Async result of the operation.</param>
        private void OnReadComplete(IAsyncResult result)
        {
            try
            {
                EndPoint dummy = new IPEndPoint(IPAddress.Any, 0);

                // This will throw an exception if the socket closed, conditions not satisfied.
                int received = socket_.EndReceiveFrom(result, ref dummy);

                // A zero-byte datagram still completes the operation, with nothing added.
                if (received > 0)
                {
                    bytesRead_ += received;
                }

                // Something read, we are complete.
                Complete();
            }
            catch
            {
                // Probably a bad read, we are complete.
                Complete();
            }
            finally
            {
                // Both the success and failure paths call Complete(), so the handler runs once,
                // whatever the read outcome.
                if (isComplete_)
                {
                    if (null != readCompleteHandler_)
                    {
                        // A synchronous completion runs on the thread inside Begin, which still
                        // holds lockObject_. Queuing keeps the handler off that stack.
                        if (result.CompletedSynchronously)
                        {
                            ThreadPool.QueueUserWorkItem(ExecuteHandler);
                        }
                        else
                        {
                            // Asynchronous completions already run on an I/O callback thread, so
                            // the handler is invoked directly.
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
            catch (Exception ex)
            {
                // Handler exceptions are logged and swallowed so they never escape onto the
                // callback or pool thread.
                logger_.LogWarning("Completion handler threw exception: {0}", ex);
            }
        }

        private void Complete()
        {
            lock (lockObject_)
            {
                isComplete_ = true;
                // Dropping the references marks the end of ownership; WaitForCompletion then stops
                // waiting on the handle.
                socket_ = null;
                asyncResult_ = null;
            }
        }

        /// <summary>Stores the current read data.</summary>
        private ByteArray buffer_;

        /// <summary>Number of bytes read from operation.</summary>
        private int bytesRead_;

        /// <summary>Number of bytes to read before completing.</summary>
        private int bytesToRead_;

        /// <summary>The socket being operating on.</summary>
        private Socket socket_;

        /// <summary>Callback to invoke when read is completed.</summary>
        private EventHandler readCompleteHandler_;

        /// <summary>Object used to sync access to socket_, etc.</summary>
        private object lockObject_ = new object();

        /// <summary>Asynchronous result of the receive.</summary>
        private IAsyncResult asyncResult_;

        /// <summary>True if read is complete.</summary>
        private bool isComplete_ = false;

        /// <summary>
        /// Logger used for message debugging.
        /// </summary>
        private static Logger logger_ = new ClassLogger(false, LogStream.POD);
    }
}
