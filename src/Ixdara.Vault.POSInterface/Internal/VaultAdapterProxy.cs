/*
 * Runs a vault adapter inside a container and talks to it over TCP. The proxy listens on OS-chosen
 * ports, passes those ports to the container when it starts it, and the adapter connects back. The
 * session channel carries length-prefixed field collections, a request out and a response back.
 * The optional print channel lets the adapter push receipt text to the caller's print handler.
 * State goes from Starting to Operational once a session socket is accepted, or to StartTimedOut
 * after ten minutes. A dropped or broken session returns it to Starting, and an exited container
 * is restarted when it reports itself restartable.
 */
namespace Ixdara.Vault.POSInterface.Internal
{
    using System;
    using System.IO;
    using System.Threading;
    using GardaZo.POD;
    using GardaZo.POD.Encoders;
    using GardaZo.POD.Logging;
    using GardaZo.POD.Net.TCP;
    using Ixdara.Vault.Common;
    using Ixdara.Vault.Common.Internal;
    using Ixdara.Vault.POSInterface.Properties;

    public class VaultAdapterProxy : DisposableObject
    {
        private TcpSocketListener           sessionChannelListener_ = null;
        private TcpSocketListener           printChannelListener_ = null;
        /// <summary>
        /// Set only by OnSessionChannelConnect; cleared by ResetAdapter and Shutdown.
        /// </summary>
        private TcpSocket                   sessionChannel_ = null;
        private TcpSocket                   printChannel_ = null;
        /// <summary>
        /// Guards replacement and disposal of sessionChannel_ across the connect callback, sends,
        /// reads and resets.
        /// </summary>
        private object                      sessionChannelMutex_ = new object();
        private string                      posIdentifier_ = null;
        private string                      laneIdentifier_ = null;
        /// <summary>
        /// Serialises container restarts with disposal, so Shutdown cannot interleave with starting
        /// a new container.
        /// </summary>
        private object                      adapterMutex_ = new object();
        /// <summary>
        /// Stays 0 when there is no print handler; this is the print port handed to the adapter.
        /// </summary>
        private int                         printChannelPort_ = 0;
        private DateTime                    startTime_ = DateTime.UtcNow;
        private AdapterState                state_ = AdapterState.NotStarted;
        private ExtendedPrintHandler        printHandler_ = null;
        private IVaultAdapterContainer      adapterContainer_ = null;
        /// <summary>
        /// Cleared on disposal so a later container exit starts nothing. RestartContainer also
        /// clears it while disposing the old container, so that container's exit does not trigger a
        /// nested start.
        /// </summary>
        private bool                        restartContainer_ = true;
        private ClassLogger                 logger_ = new ClassLogger();

        /// <summary>
        /// Creates the lane directories and installs or upgrades the bundled adapter on each
        /// construction. An install failure is only logged and construction continues. Any other
        /// failure runs HandleConstructorException and rethrows.
        /// </summary>
        public VaultAdapterProxy(string posIdentifier, string laneIdentifier, ExtendedPrintHandler printHandler)
        {
            try
            {
                posIdentifier_ = posIdentifier;
                laneIdentifier_ = laneIdentifier;
                printHandler_ = printHandler;

                LaneServices.CreateLaneDirectoryStructure(laneIdentifier_);

                // try to install (or upgrade) the local adapter on every startup
                try
                {
                    LaneServices.InstallAdapter(LaneServices.GetLaneRoot(laneIdentifier_), Resources.Ixdara_Vault_Adapter, new DateTime(2015, 02, 18));
                }
                catch (Exception ex)
                {
                    logger_.LogWarning("Failed to install local adapter - {0}", ex);
                }
            }
            catch
            {
                HandleConstructorException();
                throw;
            }
        }

        // Name:        OnDispose
        // Processing:  invoked on disposal of object, cleanup resources here
        protected override void OnDispose()
        {
            // Cleared before taking the lock, so a container exit racing with disposal finds it
            // false once it gets the lock.
            restartContainer_ = false;

            lock (adapterMutex_)
            {
                logger_.LogDebug("Shutting down session and print channels");
                Shutdown();
            }
        }

        /// <summary>
        /// Returns false, rather than throwing, when no session channel appears within 15 seconds
        /// or the write fails. The frame is a 4-byte most-significant-first length followed by the
        /// serialized collection. For example, a 120-byte collection goes out as 00 00 00 78
        /// followed by its bytes.
        /// </summary>
        public bool SendRequest(FieldCollection request)
        {
            ThrowOnDisposed();

            bool result = false;

            // first wait for the channel to become available
            DateTime timeout = RealTimeClock.UtcNow.AddSeconds(15);

            // Polls without the lock; the null check under the lock repeats it because a reset may
            // clear the channel in between.
            while (sessionChannel_ == null && RealTimeClock.UtcNow < timeout)
            {
                Thread.Sleep(TimeSpan.FromMilliseconds(50));
            }

            lock (sessionChannelMutex_)
            {
                if (sessionChannel_ != null)
                {
                    try
                    {
                        MemoryStream buffer = new MemoryStream();
                        request.Write(buffer);

                        // send the block header
                        sessionChannel_.Write(IntegerEncoder.Encode(buffer.Length, 4, NumberEncoding.MSB));

                        // send the message
                        ByteArray messageBuffer = new ByteArray(buffer.GetBuffer());
                        // GetBuffer returns the whole backing array, which can be longer than the
                        // data, so only buffer.Length bytes are written.
                        sessionChannel_.Write(messageBuffer, 0, (int) buffer.Length, TimeSpan.FromSeconds(1));

                        result = true;
                    }
                    catch (Exception ex)
                    {
                        logger_.LogWarning("Failed to send request - {0}", ex);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns null on timeout, on a dropped connection or on a read failure. The last two also
        /// reset the adapter, so the adapter must connect again before the next exchange. Without a
        /// session channel the read fails and is handled like any other failure.
        /// </summary>
        public FieldCollection WaitForResponse(TimeSpan timeout)
        {
            ThrowOnDisposed();

            FieldCollection result = null;

            TcpSocket channel = null;

            lock (sessionChannelMutex_)
            {
                // The reference is copied under the lock and read outside it. If a reset disposes
                // this socket mid-read, the resulting ObjectDisposedException is only logged.
                channel = sessionChannel_;
            }

            try
            {
                logger_.LogDebug("Waiting for response...");

                // read large block header
                ByteArray headerBytes = new ByteArray(4);
                int bytesRead = channel.Read(headerBytes, 0, 4, timeout);
                // Zero bytes means a plain timeout, which returns null, unless the stream has
                // ended, which means the adapter disconnected.
                if (bytesRead != 0)
                {
                    // A single retry covers a header split across packets. Anything still short of
                    // 4 bytes is treated as an invalid message.
                    if (bytesRead < 4)
                        bytesRead += channel.Read(headerBytes, bytesRead, 4 - bytesRead, timeout);

                    if (bytesRead == 4)
                    {
                        int responseLen = (int)IntegerEncoder.Decode(headerBytes, 4, NumberEncoding.MSB);
                        ByteArray responseBytes = new ByteArray(responseLen);
                        // The body uses its own fixed 3-second timeout, whatever the caller
                        // passed.
                        channel.Read(responseBytes, 0, responseLen, TimeSpan.FromSeconds(3));

                        result = new FieldCollection(new MemoryStream(responseBytes.Bytes));
                    }
                    else
                    {
                        throw new ApplicationException("invalid message");
                    }
                }
                else if (channel.EndOfStream)
                {
                    logger_.LogWarning("Adapter has dropped connection");
                    ResetAdapter();
                }
            }
            catch (ObjectDisposedException)
            {
                logger_.LogWarning("Read interrupted by connection reset");
            }
            catch (Exception ex)
            {
                logger_.LogWarning("Failed to read field collection - {0}", ex.Message);
                ResetAdapter();
            }

            return result;
        }

        /// <summary>
        /// Blocks, polling every 250 ms, while State is Starting. It returns on Operational once
        /// the adapter connects, on StartTimedOut after ten minutes, or on StartError when the
        /// container exits unrestartable.
        /// </summary>
        public void StartAdapter()
        {
            StartAdapterAsync();

            while (State == AdapterState.Starting)
            {
                Thread.Sleep(TimeSpan.FromMilliseconds(250));
            }
        }

        /// <summary>
        /// Returns as soon as the container is started; callers then watch State.
        /// </summary>
        public void StartAdapterAsync()
        {
            try
            {
                // Listening on port 0 lets the OS choose a free port. The chosen ports are passed
                // to the adapter by RestartContainer, so both listeners must start before it.
                sessionChannelListener_ = new TcpSocketListener();

                // exception if port is already bound
                sessionChannelListener_.StartListening(OnSessionChannelConnect, 0);
                logger_.LogDebug("Listening on session channel - {0}", sessionChannelListener_.Address.ToString());

                // only listen for print connections if a print handler is supplied
                if (printHandler_ != null)
                {
                    printChannelListener_ = new TcpSocketListener();

                    printChannelListener_.StartListening(OnPrintChannelConnect, 0);
                    printChannelPort_ = printChannelListener_.Address.Port;
                    logger_.LogDebug("Listening on print channel - {0}", printChannelListener_.Address.ToString());
                }

                state_ = AdapterState.Starting;
                startTime_ = RealTimeClock.UtcNow;

                RestartContainer();
            }
            catch (Exception ex)
            {
                // Any failure, including from starting the container, leaves StartError and is
                // rethrown.
                state_ = AdapterState.StartError;
                logger_.LogError("Failed to start adapter - {0}", ex);
                throw;
            }
        }

        /// <summary>
        /// Transitions are applied only when this getter runs, so Operational or StartTimedOut
        /// appears only once someone reads State.
        /// </summary>
        public AdapterState State
        {
            get
            {
                if (state_ == AdapterState.Starting)
                {
                    if (sessionChannel_ != null)
                    {
                        state_ = AdapterState.Operational;
                    }
                    else if (RealTimeClock.UtcNow > startTime_.AddMinutes(10))
                    {
                        state_ = AdapterState.StartTimedOut;
                    }
                }

                return state_;
            }
        }

        /// <summary>
        /// Acts only while a session channel exists, so calls after the first do nothing. It does
        /// not restart the container. It waits for the adapter to reconnect and restarts the
        /// ten-minute start window.
        /// </summary>
        public void ResetAdapter()
        {
            lock (sessionChannelMutex_)
            {
                if (sessionChannel_ != null)
                {
                    sessionChannel_.Dispose();
                    sessionChannel_ = null;

                    state_ = AdapterState.Starting;
                    startTime_ = RealTimeClock.UtcNow;
                }
            }
        }

        /// <summary>
        /// Valid only between StartAdapterAsync and disposal, while a container exists.
        /// </summary>
        public int ProcessID
        {
            get
            {
                return adapterContainer_.ProcessID;
            }
        }

        // Name:        OnSessionChannelConnect
        // Processing:  after this method returns the socket will be disposed by the listener
        private void OnSessionChannelConnect(TcpSocket socket)
        {
            logger_.LogDebug("Adapter has connected to session channel");

            // read the indicator byte to see if the adapter initialized properly
            logger_.LogDebug("Waiting for indicator byte");
            
            ByteArray resultBytes = new ByteArray(1);
            // Waits with no time limit for the one-byte init result the adapter sends first.
            if (socket.Read(resultBytes, 0, 1, TimeSpan.MaxValue) == 1)
            {
                logger_.LogDebug("Received adapter start result of '{0}'", (AdapterInitResult)resultBytes[0]);

                switch ((AdapterInitResult)resultBytes[0])
                {
                    // The socket is closed and the current session channel is left as it was.
                    case AdapterInitResult.Restart:
                        logger_.LogDebug("Adapter has requested a restart");
                        socket.Dispose();
                        break;

                    // These results still establish the session, so requests can reach the adapter
                    // even after data or configuration problems.
                    case AdapterInitResult.CorruptDataFiles:
                    case AdapterInitResult.ConfigCancelled:
                    case AdapterInitResult.ConfigFailed:
                    case AdapterInitResult.OK:

                        try
                        {
                            lock (sessionChannelMutex_)
                            {
                                // A newer connection replaces the old one, so only the latest
                                // adapter connection is used.
                                if (sessionChannel_ != null)
                                    sessionChannel_.Dispose();

                                sessionChannel_ = socket;

                                logger_.LogDebug("Session channel established");
                            }
                        }
                        catch
                        {
                            socket.Dispose();
                        }
                        break;

                    default:
                        logger_.LogError("Unrecognised indicator byte - {0}", resultBytes[0]);
                        socket.Dispose();
                        break;
                }
            }
        }

        // Name:        OnPrintChannelConnect
        // Processing:  after this method returns the socket will be disposed by the listener
        private void OnPrintChannelConnect(TcpSocket socket)
        {
            using (socket)
            {
                ByteArray printBytes = new ByteArray();
                PrintType printType = PrintType.Unspecified;
                TransactionResult result = TransactionResult.SystemFailure;
                string cardPrefix = null;

                logger_.LogDebug("Adapter has connected to print channel");

                // read print parameters
                ByteArray paramBytes = socket.Read(8, TimeSpan.FromSeconds(0.25));
                if (paramBytes.Count == 8)
                {
                    printType = (PrintType)paramBytes[0];
                    result = (TransactionResult)paramBytes[1];

                    cardPrefix = StringEncoder.Decode(paramBytes.SubArray(2, 6), System.Text.Encoding.UTF8);
                    if (cardPrefix.Trim() == string.Empty)
                        cardPrefix = null;
                    
                    // Collects receipt text until the adapter ends its stream. Reads that time out
                    // return 0 and the loop keeps waiting.
                    while (!socket.EndOfStream)
                    {
                        ByteArray buffer = new ByteArray(4096);
                        int bytesRead = socket.Read(buffer, 0, 1, 4096, TimeSpan.FromSeconds(0.25));
                        if (bytesRead > 0)
                        {
                            printBytes.Append(buffer.SubArray(0, bytesRead));
                        }
                    }

                    string printText = StringEncoder.Decode(printBytes, System.Text.Encoding.UTF8);
                    // Empty text gets no status byte, only the end-of-stream marker. Otherwise
                    // 0xFF reports a successful print and 0 a failure.
                    if (printText.Length > 0)
                    {
                        if (Print(printText, printType, result, cardPrefix))
                        {
                            // success
                            socket.Write(new ByteArray(1, byte.MaxValue));
                        }
                        else
                        {
                            // failure
                            socket.Write(new ByteArray(1, 0));
                        }
                    }
                }
                else
                {
                    // failure
                    socket.Write(new ByteArray(1, 0));
                }

                // indicates end of data transfer
                socket.EndStream();
            }
        }

        /// <summary>
        /// Returns false when there is no handler or the handler throws. Handler exceptions are
        /// logged here and never reach the print connection.
        /// </summary>
        private bool Print(string printText, PrintType printType, TransactionResult result, string cardPrefix)
        {
            bool succeeded = false;

            if (printHandler_ != null)
            {
                try
                {
                    logger_.LogDebug("Print job submitted");
                    succeeded = printHandler_(printText, printType, result, cardPrefix);
                    logger_.LogDebug("Print job completed");
                }
                catch (Exception ex)
                {
                    logger_.LogDebug("Exception detected during printing - {0}", ex);
                }
            }

            return succeeded;
        }

        /// <summary>
        /// Starts a fresh container with the POS and lane IDs, the session port, the print port and
        /// whether printing is enabled, with OnContainerExit as its exit callback. It does nothing
        /// after disposal has cleared restartContainer_.
        /// </summary>
        private void RestartContainer()
        {
            lock (adapterMutex_)
            {
                if (restartContainer_)
                {
                    if (adapterContainer_ != null)
                    {
                        logger_.LogDebug("Disposing old container");
                        restartContainer_ = false;
                        adapterContainer_.Dispose();
                    }

                    restartContainer_ = true;
                    adapterContainer_ = VaultAdapterServices.CreateContainer();

                    // set up arguments for adapter and start it
                    logger_.LogDebug("Starting proxy");
                    adapterContainer_.Start(new AdapterArguments(posIdentifier_, laneIdentifier_, sessionChannelListener_.Address.Port, printChannelPort_, 0, printHandler_ != null), OnContainerExit);
                }
            }
        }

        /// <summary>
        /// Listeners close first so no new adapter connection arrives during teardown.
        /// </summary>
        private void Shutdown()
        {
            if (sessionChannelListener_ != null)
            {
                sessionChannelListener_.Dispose();
                sessionChannelListener_ = null;
            }

            if (printChannelListener_ != null)
            {
                printChannelListener_.Dispose();
                printChannelListener_ = null;
            }

            // Four zero bytes form a zero-length frame header, which serves as the shutdown
            // command before the socket closes.
            if (sessionChannel_ != null)
            {
                // send shutdown command
                sessionChannel_.Write(new ByteArray(4, 0));
                sessionChannel_.Dispose();
                sessionChannel_ = null;
            }

            if (printChannel_ != null)
            {
                printChannel_.Dispose();
                printChannel_ = null;
            }

            if (adapterContainer_ != null)
            {
                adapterContainer_.Dispose();
                adapterContainer_ = null;
            }
        }

        private void OnContainerExit(object sender, EventArgs args)
        {
            logger_.LogWarning("Adapter container has exited");

            // Exits of containers already replaced or disposed are ignored. An exit that cannot be
            // restarted sets StartError, which ends StartAdapter's wait.
            if (sender == adapterContainer_)
            {
                if (adapterContainer_.IsRestartable)
                    RestartContainer();
                else
                    state_ = AdapterState.StartError;
            }
        }
    }
}
