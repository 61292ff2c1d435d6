/*
 * Exercises TcpSocket and TcpSocketListener over loopback. Each test connects a client to a
 * listener that the fixture starts with a port of 0, reading the actual port back from Address. It
 * then takes the server side from the accept callback. The callback thread and the test thread
 * share accepted_ and the acceptedCount_ semaphore, which gets one release per accepted socket, so
 * Accept can wait for a connection and return the newest one. Failure tests arm exception
 * simulators at the accept points and wait for the listener's error log through a registered
 * appender. They then check whether the listener restarts or stays closed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using GardaZo.POD;
using GardaZo.POD.Logging;
using GardaZo.POD.Net.TCP;
using GardaZo.POD.Streams;
using GardaZo.POD.Testing;
using Xunit;

namespace Ixdara.Vault.POSInterface.Tests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own listener and lists,
    /// and Dispose runs after it.
    /// </summary>
    public class TcpTests : IDisposable
    {
        private readonly TcpSocketListener listener_ = new TcpSocketListener();
        private readonly List<TcpSocket> accepted_ = new List<TcpSocket>();
        /// <summary>
        /// Counts accepts not yet taken by Accept. It starts at zero, so a wait blocks until the
        /// callback has run.
        /// </summary>
        private readonly SemaphoreSlim acceptedCount_ = new SemaphoreSlim(0);
        private readonly List<TcpSocket> sockets_ = new List<TcpSocket>();

        public TcpTests()
        {
            // The callback can run off the test thread, so the list is updated under the lock
            // before the semaphore is released. A waiter woken by the release then finds the
            // socket already in the list.
            listener_.StartListening(socket => { lock (accepted_) { accepted_.Add(socket); } acceptedCount_.Release(); }, 0);
        }

        public void Dispose()
        {
            // Disposes the listener, then every client made by Connect, then every server-side
            // socket the callback collected.
            listener_.Dispose();
            foreach (TcpSocket socket in sockets_)
            {
                socket.Dispose();
            }
            foreach (TcpSocket socket in accepted_)
            {
                socket.Dispose();
            }
        }

        private TcpSocket Connect()
        {
            TcpSocket client = new TcpSocket();
            // The client is recorded before Connect so that it is still disposed with the fixture
            // if the connection throws.
            sockets_.Add(client);
            client.Connect("127.0.0.1", listener_.Address.Port);
            return client;
        }

        /// <summary>
        /// Returns the listener's side of the last connection.
        /// </summary>
        private TcpSocket Accept()
        {
            // Each call consumes one release, so calling Accept once per Connect keeps the count
            // in step. After 10 seconds without an accept, the assertion fails the test.
            Assert.True(acceptedCount_.Wait(TimeSpan.FromSeconds(10)));
            lock (accepted_)
            {
                // With more than one connection pending, the socket returned is whichever one the
                // callback added last.
                return accepted_[accepted_.Count - 1];
            }
        }

        [Fact]
        public void BytesWrittenOneWayAreReadTheOther()
        {
            TcpSocket client = Connect();
            TcpSocket server = Accept();

            // Write returns the number of bytes sent, four here.
            Assert.Equal(4, client.Write(new ByteArray(new byte[] { 1, 2, 3, 4 })));
            Assert.Equal(new ByteArray(new byte[] { 1, 2, 3, 4 }), server.Read(4, TimeSpan.FromSeconds(5)));
            server.Write(new ByteArray(new byte[] { 9 }), TimeSpan.FromSeconds(5));
            Assert.Equal(new ByteArray(new byte[] { 9 }), client.Read(1, TimeSpan.FromSeconds(5)));
        }

        [Fact]
        public void AReadReturnsWhatArrivedWhenItsTimeoutPasses()
        {
            TcpSocket client = Connect();
            TcpSocket server = Accept();
            client.Write(new ByteArray(new byte[] { 1, 2, 3 }));
            ByteArray buffer = new ByteArray(10);

            RealTimeClock.Mark();
            // Ten bytes are asked for but only three were sent, so the read can only return once
            // its half-second timeout passes.
            int read = server.Read(buffer, 0, 10, TimeSpan.FromSeconds(0.5));

            Assert.Equal(3, read);
            // The 0.4-second lower bound shows the read waited for its timeout rather than
            // returning as soon as the three bytes arrived.
            Assert.True(RealTimeClock.MarkDuration >= TimeSpan.FromSeconds(0.4));
            // A timed-out read is not an end of stream, since the client is still open.
            Assert.False(server.EndOfStream);
        }

        [Fact]
        public void TheStreamEndsWhenThePeerEndsIt()
        {
            TcpSocket client = Connect();
            TcpSocket server = Accept();
            client.Write(new ByteArray(new byte[] { 7 }));

            // Ends the client's sending side after the single byte. The server still reads that
            // byte before it sees the end.
            client.EndStream();

            Assert.Equal(1, server.Read(new ByteArray(10), 0, 10, TimeSpan.FromSeconds(5)));
            Assert.True(server.EndOfStream);
        }

        [Fact]
        public void AnAsynchronousReadCallsItsHandler()
        {
            TcpSocket client = Connect();
            TcpSocket server = Accept();
            ManualResetEvent done = new ManualResetEvent(false);

            // The handler only signals the event; the data is taken from the operation afterwards.
            IStreamReadOperation operation = server.BeginRead(3, 8, (sender, args) => done.Set());
            client.Write(new ByteArray(new byte[] { 1, 2 }));
            // The pause makes the bytes arrive as two separate two-byte writes, yet End returns
            // them as one four-byte result.
            Thread.Sleep(100);
            client.Write(new ByteArray(new byte[] { 3, 4 }));

            Assert.True(done.WaitOne(TimeSpan.FromSeconds(10)));
            // A zero wait only checks that the operation is already complete once its handler has
            // run.
            Assert.True(operation.WaitForCompletion(TimeSpan.Zero));
            Assert.Equal(new ByteArray(new byte[] { 1, 2, 3, 4 }), operation.End());
        }

        [Fact]
        public void FrameworkStreamsReadAndWriteOverTheSocket()
        {
            TcpSocket client = Connect();
            TcpSocket server = Accept();
            Stream clientStream = client.GetFrameworkStream();
            Stream serverStream = server.GetFrameworkStream();

            // AutoFlush sends the line at once. Without it, the text could stay buffered and
            // ReadLine would block.
            new StreamWriter(clientStream) { AutoFlush = true }.WriteLine("hello");

            Assert.Equal("hello", new StreamReader(serverStream).ReadLine());
            byte[] buffer = new byte[4];
            // Four bytes are requested but only two are written, so EndRead returns 2 and the last
            // two buffer bytes keep their initial zeros.
            IAsyncResult read = clientStream.BeginRead(buffer, 0, 4, null, null);
            serverStream.Write(new byte[] { 5, 6 }, 0, 2);
            Assert.Equal(2, clientStream.EndRead(read));
            Assert.Equal(new byte[] { 5, 6, 0, 0 }, buffer);
            Assert.Equal(Timeout.Infinite, clientStream.ReadTimeout);
        }

        [Fact]
        public void ADisposedListenerRefusesConnections()
        {
            int port = listener_.Address.Port;

            listener_.Dispose();

            // With the listener disposed, nothing accepts on its old port, so the connect fails.
            Assert.Throws<SocketException>(() => new TcpSocket().Connect("127.0.0.1", port));
        }

        [Fact]
        public void AListenerDisposedBeforeItsRestartStaysClosed()
        {
            int port = listener_.Address.Port;
            // A failed EndAccept leads the listener to restart, as the theory below checks. Here
            // the listener is disposed before that restart happens.
            FailAnAccept(GardaZo.POD.Testing.Exceptions.EndAccept.Simulator);

            listener_.Dispose();
            // The four-second wait gives a pending restart time to reopen the port, so a restart
            // that disposal had not stopped would be caught.
            Thread.Sleep(TimeSpan.FromSeconds(4));

            Assert.Throws<SocketException>(() => new TcpSocket().Connect("127.0.0.1", port));
        }

        private class FailureAppender : AppenderBase
        {
            public readonly ManualResetEvent Logged = new ManualResetEvent(false);

            protected override void OnAppend(LogEvent theEvent)
            {
                // Only error events from the listener's source signal; other log traffic is
                // ignored.
                if (theEvent.Level == LogLevel.Error && theEvent.Source == "TcpSocketListener")
                {
                    Logged.Set();
                }
            }
        }

        /// <summary>
        /// Connects with the simulator armed and waits until the listener logs the failed accept.
        /// </summary>
        private void FailAnAccept(ExceptionSimulator simulator)
        {
            FailureAppender appender = new FailureAppender();
            LogStream.POD.RegisterAppender(appender);
            // While armed, the simulator makes the accept point fail, so the connect made inside
            // the try triggers the logged failure.
            simulator.Armed = true;
            try
            {
                Connect();
                Assert.True(appender.Logged.WaitOne(TimeSpan.FromSeconds(10)));
            }
            finally
            {
                // Disarming and deregistering in finally keeps the simulator and appender from
                // affecting later tests even when the wait fails.
                simulator.Armed = false;
                LogStream.POD.DeregisterAppender(appender);
            }
        }

        [Theory]
        [InlineData("BeginAccept")]
        [InlineData("EndAccept")]
        public void AFailedAcceptIsLoggedAndTheListenerRestarts(string point)
        {
            FailAnAccept(point == "BeginAccept"
                ? GardaZo.POD.Testing.Exceptions.BeginAccept.Simulator : GardaZo.POD.Testing.Exceptions.EndAccept.Simulator);

            // The listener may take time to come back, so the loop keeps connecting for up to 20
            // seconds until the callback records a new socket.
            DateTime until = DateTime.UtcNow.AddSeconds(20);
            int before = accepted_.Count;
            while (accepted_.Count == before && DateTime.UtcNow < until)
            {
                try
                {
                    // A connect can be refused while the listener is closed. The exception is
                    // ignored and the loop tries again.
                    Connect();
                }
                catch (SocketException)
                {
                }
                // Waits up to a second for an accept before checking the count again. A release
                // not consumed here is left on the semaphore.
                acceptedCount_.Wait(TimeSpan.FromSeconds(1));
            }
            Assert.True(accepted_.Count > before);
        }
    }
}
