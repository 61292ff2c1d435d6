using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using System.IO;
using GardaZo.POD.Logging;

namespace GardaZo.POD.Streams
{
    /// <summary>
    /// Utility class that wraps an IStream as a .NET Framework System.IO.Stream.
    /// </summary>
    public class FrameworkStream : Stream
    {
        #region Construction
        /// <summary>
        /// Initializes a new instance of the FrameworkStream class.
        /// </summary>
        /// <param name="stream">Stream to wrap.</param>
        public FrameworkStream(IStream stream)
        {
            // disposeOnClose_ stays false, so Close leaves the wrapped stream open and ownership
            // stays with the caller.
            stream_ = stream;
        }

        /// <summary>
        /// Initializes a new instance of the FrameworkStream class.
        /// </summary>
        /// <param name="stream">Stream to wrap.</param>
        /// <param name="disposeStreamOnClose">True to dispose the stream on close of this one.</param>
        public FrameworkStream(IStream stream, bool disposeStreamOnClose)
        {
            disposeOnClose_ = disposeStreamOnClose;
            stream_ = stream;
        }
        #endregion

        #region Properties
        /// <summary>
        /// CanRead and CanWrite stay true after Close. Read and Write then throw
        /// ObjectDisposedException instead.
        /// </summary>
        public override bool CanRead
        {
            get { return true; }
        }

        /// <summary>
        /// Seek, SetLength, Length and Position all throw NotSupportedException, consistent with
        /// this returning false.
        /// </summary>
        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return true; }
        }

        public override bool CanTimeout
        {
            get { return true; }
        }

        public override int ReadTimeout
        {
            // TimeSpan.MaxValue means no timeout and maps to Timeout.Infinite (-1). Any other
            // value reads back as whole milliseconds, e.g. 1500.7 ms gives 1500.
            get { return readTimeout_ == TimeSpan.MaxValue ? Timeout.Infinite : (int)readTimeout_.TotalMilliseconds; }
            set
            {
                // Any negative value, not only Timeout.Infinite, becomes no timeout. Zero is kept
                // as a zero timeout.
                readTimeout_ = TimeSpan.FromMilliseconds(value);
                if (readTimeout_ < TimeSpan.Zero)
                {
                    readTimeout_ = TimeSpan.MaxValue;
                }
            }
        }

        public override int WriteTimeout
        {
            get { return writeTimeout_ == TimeSpan.MaxValue ? Timeout.Infinite : (int)writeTimeout_.TotalMilliseconds; }
            set
            {
                // Same mapping as ReadTimeout: any negative value becomes TimeSpan.MaxValue, which
                // means no timeout.
                writeTimeout_ = TimeSpan.FromMilliseconds(value);
                if (writeTimeout_ < TimeSpan.Zero)
                {
                    writeTimeout_ = TimeSpan.MaxValue;
                }
            }
        }
        #endregion

        #region IO
        public override void Flush()
        {
            // Not needed, but implemented.
        }

        /// <summary>
        /// Closes the stream.
        /// </summary>
        public override void Close()
        {
            lock (lockObject_)
            {
                // closed_ makes Close idempotent, so the wrapped stream is disposed at most once
                // even when both Close and Dispose run.
                if (!closed_)
                {
                    // Call Stream.Close
                    base.Close();
                    closed_ = true;

                    if (disposeOnClose_)
                    {
                        // The wrapped stream is disposed only when the two-argument constructor
                        // handed over ownership.
                        stream_.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Begins an asynchronous read from the stream.
        /// </summary>
        /// <param name="buffer">The buffer to read data into.</param>
        /// <param name="offset">The byte offset in buffer at which to begin writing data from the stream.</param>
        /// <param name="count">The maximum number of bytes to read.</param>
        /// <param name="callback">An optional asynchronous callback, to be called when the read is complete.</param>
        /// <param name="state">A user-provided object that distinguishes this particular asynchronous read request from other requests.</param>
        /// <returns>An IAsyncResult that represents the asynchronous read, which could still be pending.</returns>
        public override IAsyncResult BeginRead(byte[] buffer, int offset, int count,
            AsyncCallback callback, object state)
        {
            lock (lockObject_)
            {
                if (closed_)
                {
                    throw new ObjectDisposedException(this.GetType().Name);
                }
            }
            // offset and count are not checked here. The read asks the wrapped stream for 1 to
            // count bytes and copies them into buffer at offset once it completes.
            return new StreamReadOperation(stream_, buffer, offset, count, callback, state);
        }

        /// <summary>
        /// Waits for the pending asynchronous read to complete.
        /// </summary>
        /// <param name="asyncResult">The reference to the pending asynchronous request to finish.</param>
        /// <returns>The number of bytes read from the stream, between zero (0) and the number of bytes you requested. 
        /// Streams return zero (0) only at the end of the stream, otherwise, they should block until at least 
        /// one byte is available.</returns>
        public override int EndRead(IAsyncResult asyncResult)
        {
            // Accepts only results returned by this class's BeginRead. Any other IAsyncResult
            // raises InvalidCastException.
            return ((StreamReadOperation)asyncResult).End();
        }

        /// <summary>
        /// Reads a block of bytes from the stream and writes the data in a given buffer.
        /// </summary>
        /// <param name="buffer">When this method returns, contains the specified byte array with the values between offset and 
        /// (offset + count - 1) replaced by the bytes read from the current source.</param>
        /// <param name="offset">The byte offset in buffer at which to begin storing the data read from the current stream.</param>
        /// <param name="count">The maximum number of bytes to be read from the current stream.</param>
        /// <returns>The total number of bytes read into the buffer. This might be less than the number of bytes requested 
        /// if that number of bytes are not currently available, or zero (0) if the end of the stream has been reached.</returns>
        public override int Read(byte[] buffer, int offset, int count)
        {
            lock (lockObject_)
            {
                if (closed_)
                {
                    throw new ObjectDisposedException(this.GetType().Name);
                }
            }

            ByteArray bytes = new ByteArray(buffer, false);
            // A minCount of 1 makes the wrapped read wait for at least one byte, up to count,
            // within readTimeout_. TimeSpan.MaxValue means no limit.
            return stream_.Read(bytes, offset, 1, count, readTimeout_);
        }

        /// <summary>
        /// Begins an asynchronous write operation.
        /// </summary>
        /// <param name="buffer">The buffer to write data from.</param>
        /// <param name="offset">The byte offset in buffer from which the stream begins writing.</param>
        /// <param name="count">The maximum number of bytes to write.</param>
        /// <param name="callback">An optional asynchronous callback, to be called when the write is complete.</param>
        /// <param name="state">A user-provided object that distinguishes this particular asynchronous write request from other requests.</param>
        /// <returns>An IAsyncResult that represents the asynchronous write, which could still be pending.</returns>
        public override IAsyncResult BeginWrite(byte[] buffer, int offset, int count,
            AsyncCallback callback, object state)
        {
            lock (lockObject_)
            {
                if (closed_)
                {
                    throw new ObjectDisposedException(this.GetType().Name);
                }
            }
            // Stream's default BeginWrite runs Write on another thread, so the closed check is
            // made again inside Write.
            return base.BeginWrite(buffer, offset, count, callback, state);
        }

        /// <summary>
        /// Writes a block of bytes to the stream using data read from a buffer.
        /// </summary>
        /// <param name="buffer">The buffer to write data from.</param>
        /// <param name="offset">The byte offset in buffer at which to begin copying bytes to the stream.</param>
        /// <param name="count">The maximum number of bytes to write.</param>
        public override void Write(byte[] buffer, int offset, int count)
        {
            lock (lockObject_)
            {
                if (closed_)
                {
                    throw new ObjectDisposedException(this.GetType().Name);
                }
            }

            // writeTimeout_ is passed through as is, with TimeSpan.MaxValue meaning no limit.
            stream_.Write(new ByteArray(buffer, false), offset, count, writeTimeout_);
        }

        /// <summary>
        /// Sets the position of the current stream to the given value.
        /// </summary>
        /// <param name="offset">The point relative to origin from which to begin seeking.</param>
        /// <param name="origin">The reference point used to obtain the new position.</param>
        /// <returns>Returns the new position.</returns>
        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException("FrameworkStream seek not supported");
        }

        /// <summary>
        /// Sets the length of the current stream.
        /// </summary>
        /// <param name="value">The desired length of the current stream in bytes.</param>
        public override void SetLength(long value)
        {
            throw new NotSupportedException("FrameworkStream set length not supported");
        }

        /// <summary>
        /// Gets the length in bytes of the stream.
        /// </summary>
        public override long Length
        {
            get { throw new NotSupportedException("FrameworkStream length not supported"); }
        }

        /// <summary>
        /// Gets or sets the position within the current stream.
        /// </summary>
        public override long Position
        {
            get { throw new NotSupportedException("FrameworkStream positioning not supported"); }
            set { throw new NotSupportedException("FrameworkStream positioning not supported"); }
        }
        #endregion

        #region Nested Classes
        /// <summary>
        /// Provides an interface to perform asynchronous reads on streams.
        /// </summary>
        internal class StreamReadOperation : IAsyncResult
        {
            #region Construction
            /// <summary>
            /// Initializes a new read operation for a specified stream.
            /// </summary>
            /// <param name="stream">The stream to operate on.</param>
            /// <param name="buffer">The buffer to store read data into.</param>
            /// <param name="offset">Offset into buffer at which to store the read data.</param>
            /// <param name="count">Number of bytes to read.</param>
            /// <param name="callback">Callback to invoke when operation is complete.</param>
            /// <param name="state">State to associate with this async operation.</param>
            public StreamReadOperation(IStream stream, byte[] buffer, int offset, int count,
                AsyncCallback callback, object state)
            {
                stream_ = stream;
                buffer_ = buffer;
                offset_ = offset;
                count_ = count;
                callback_ = callback;
                // Every field is set before the read starts below, because OnReadComplete may run
                // on another thread as soon as BeginRead is called and it uses buffer_, offset_
                // and callback_.
                state_ = state;

                // We require callback.
                readOp_ = stream_.BeginRead(1, count_, OnReadComplete);
            }
            #endregion

            #region IAsyncResult Members
            /// <summary>
            /// Gets the user state associated with the operation.
            /// </summary>
            public object AsyncState
            {
                get { return state_; }
            }

            /// <summary>
            /// Gets a handle that is signaled when the operation completes.
            /// </summary>
            public System.Threading.WaitHandle AsyncWaitHandle
            {
                // The event is created on first use and starts signalled if the read has already
                // finished.
                get { return GetEvent(); }
            }

            /// <summary>
            /// Gets whether the operation completed synchronously.
            /// </summary>
            public bool CompletedSynchronously
            {
                get
                {
                    // We are never completed synchronously.
                    return false;
                }
            }

            /// <summary>
            /// Gets whether the operation is complete.
            /// </summary>
            public bool IsCompleted
            {
                get { return isComplete_; }
            }
            #endregion

            #region Methods
            /// <summary>
            /// Called to end the read and retrieve any read results.
            /// </summary>
            /// <returns>Asynchronous data.</returns>
            public int End()
            {
                // Waits with no overall limit, in 10 s slices, so End returns only once the read
                // completes.
                if (!isComplete_)
                {
                    while (!WaitForCompletion(TimeSpan.FromSeconds(10.0)))
                    {
                    }
                }

                // Stays 0 when the read failed, because OnReadComplete logs the exception. A
                // Stream caller sees this as end of stream.
                return bytesRead_;
            }

            /// <summary>
            /// Called when the asynchronous read is complete.
            /// </summary>
            /// <param name="sender">Sender of event.</param>
            /// <param name="args">Args for event.</param>
            private void OnReadComplete(object sender, EventArgs args)
            {
                try
                {
                    // sender is the operation that stream_.BeginRead returned.
                    IStreamReadOperation readOp = (IStreamReadOperation)sender;

                    // If this throws, nothing was read.
                    ByteArray received = readOp.End();

                    // The whole received block is copied at offset_. It holds at most count_
                    // bytes, because that was the maximum requested.
                    received.CopyTo(buffer_, offset_);
                    bytesRead_ = received.Count;
                }
                catch (Exception ex)
                {
                    logger_.LogWarning("Unexpected exception during read completion - {0}", ex);
                }
                finally
                {
                    // The flag is set before the event is signalled, so a waiter woken by the
                    // event already sees the read as complete.
                    isComplete_ = true;

                    GetEvent().Set();

                    // Notify the caller.
                    if (null != callback_)
                    {
                        try
                        {
                            // The callback runs after the event is set, so a callback that calls
                            // EndRead returns at once. Its exceptions are logged and not rethrown
                            // on the completion thread.
                            callback_(this);
                        }
                        catch (Exception ex)
                        {
                            logger_.LogWarning("OnReadComplete callback threw exception: {0}", ex);
                        }
                    }
                }
            }

            /// <summary>
            /// Waits until the asynchronous operation finishes.
            /// </summary>
            private bool WaitForCompletion(TimeSpan timeout)
            {
                DateTime start = RealTimeClock.Now;
                DateTime end = start.Add(timeout);

                while (!isComplete_ && RealTimeClock.Now < end)
                {
                    // Wait with a timeout and only until the end time provided,
                    // in case the stream closes while we are waiting on it.
                    TimeSpan remainingTime = end - RealTimeClock.Now;
                    // The clock can pass end between the loop test and the subtraction. WaitOne
                    // rejects a negative TimeSpan other than -1 ms with
                    // ArgumentOutOfRangeException.
                    if (remainingTime >= TimeSpan.Zero)
                    {
                        GetEvent().WaitOne(remainingTime, false);
                    }
                }

                return isComplete_;
            }

            /// <summary>
            /// Gets an event handle to use for wait operations, creating it on first use
            /// in the current completion state.
            /// </summary>
            /// <returns></returns>
            private ManualResetEvent GetEvent()
            {
                // The lock ensures that threads racing to create the event all share a single
                // instance.
                lock (lockObject_)
                {
                    if (event_ == null)
                    {
                        // An event created after isComplete_ is set starts signalled, so a waiter
                        // never blocks on a Set that already happened.
                        event_ = new ManualResetEvent(isComplete_);
                    }

                    return event_;
                }
            }
            #endregion

            #region Data
           
            
            /// <summary>Stream with pending asynchronous read operation.</summary>
            private IStream stream_;

            /// <summary>Buffer to read data into.</summary>
            private byte[] buffer_;
            
            /// <summary>Offset in buffer at which to read data into.</summary>
            private int offset_;
            
            /// <summary>Number of bytes to read.</summary>
            private int count_;
            
            /// <summary>Callback to invoke when async operation is complete.</summary>
            private AsyncCallback callback_;
            
            /// <summary>Object associated with the async operation.</summary>
            private object state_;

            /// <summary>Pending async stream read operation.</summary>
            private IStreamReadOperation readOp_;

            /// <summary>Event used to wait on asnyc readOp.</summary>
            private ManualResetEvent event_;

            /// <summary>Number of bytes read from the stream.</summary>
            private int bytesRead_ = 0;

            /// <summary>Lock object used for locking in wait/end.</summary>
            private object lockObject_ = new object();

            /// <summary>True if read is complete.</summary>
            private bool isComplete_ = false;

            /// <summary>Logger used for message debugging.</summary>
            private static Logger logger_ = new ClassLogger(false, LogStream.POD);
            #endregion
        }
        #endregion

        #region Data
        /// <summary>Stream that is wrapped in this framework stream.</summary>
        private IStream stream_;

        /// <summary>Lock object used for locking in wait/end.</summary>
        private object lockObject_ = new object();

        /// <summary>True if the framework stream has been closed.</summary>
        private bool closed_ = false;

        /// <summary>True to dispose the wrapped stream on close.</summary>
        private bool disposeOnClose_ = false;

        /// <summary>Timeout for reads...defaults to no timeout.</summary>
        private TimeSpan readTimeout_ = TimeSpan.MaxValue;
        
        /// <summary>Timeout for writes...defaults to no timeout.</summary>
        private TimeSpan writeTimeout_ = TimeSpan.MaxValue;
        #endregion
    }
}
