/*
 * Sends datagrams between two multicast ports joined to the same group on a random port, both
 * created in the constructor and disposed after each test. Tests cover a synchronous read with a
 * byte limit, an asynchronous read with a completion callback, a read that times out with nothing
 * sent, and name resolution.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using GardaZo.POD;
using GardaZo.POD.Net;
using GardaZo.POD.Net.UDP;
using Xunit;

namespace Ixdara.Vault.POSInterface.Tests
{
    /// <summary>
    /// Multicast with a TTL of 0: nothing leaves the machine.
    /// </summary>
    public class MulticastTests : IDisposable
    {
        private static readonly IPAddress Group = IPAddress.Parse("239.255.42.99");
        /// <summary>
        /// Random.Next excludes the upper bound, so the port falls in 40000 to 49999, which lowers
        /// the chance of two runs sharing a port.
        /// </summary>
        private readonly int port_ = new Random().Next(40000, 50000);
        private readonly MulticastPort sender_;
        private readonly MulticastPort receiver_;

        public MulticastTests()
        {
            // Both ports use the same group and port, so the receiver hears the sender's
            // broadcasts.
            sender_ = new MulticastPort(Group, port_, 0);
            receiver_ = new MulticastPort(Group, port_, 0);
        }

        public void Dispose()
        {
            sender_.Dispose();
            receiver_.Dispose();
        }

        [Fact]
        public void ABroadcastIsReadByTheGroup()
        {
            sender_.Broadcast(new ByteArray(new byte[] { 1, 2, 3 }));

            Assert.Equal(new ByteArray(new byte[] { 1, 2, 3 }), receiver_.Read(100, TimeSpan.FromSeconds(5)));
            sender_.Broadcast(new ByteArray(new byte[] { 1, 2, 3, 4, 5, 6 }));
            // A read limit of 4 on a six-byte datagram returns only its first four bytes.
            Assert.Equal(new ByteArray(new byte[] { 1, 2, 3, 4 }), receiver_.Read(4, TimeSpan.FromSeconds(5)));
        }

        [Fact]
        public void ABroadcastIsReadAsynchronously()
        {
            ManualResetEvent done = new ManualResetEvent(false);
            // The read is started before the broadcast. The callback only signals the event, and
            // End returns the data once a zero-wait WaitForCompletion confirms that the read has
            // finished.
            IMessageReadOperation operation = receiver_.BeginRead(100, (sender, args) => done.Set());

            sender_.Broadcast(new ByteArray(new byte[] { 4, 5 }));

            Assert.True(done.WaitOne(TimeSpan.FromSeconds(5)));
            Assert.True(operation.WaitForCompletion(TimeSpan.Zero));
            Assert.Equal(new ByteArray(new byte[] { 4, 5 }), operation.End());
        }

        [Fact]
        public void AReadWithNothingSentReturnsNullAfterItsTimeout()
        {
            RealTimeClock.Mark();

            // With nothing sent, the read returns null rather than throwing, and the measured
            // duration must be at least the 0.3 second timeout.
            Assert.Null(receiver_.Read(100, TimeSpan.FromSeconds(0.3)));
            Assert.True(RealTimeClock.MarkDuration >= TimeSpan.FromSeconds(0.3));
        }

        [Fact]
        public void NamesAndDottedQuadsResolveToAddresses()
        {
            // A dotted quad comes back as the same address, and localhost resolves to the IPv4
            // loopback when InterNetwork is requested.
            Assert.Equal(IPAddress.Parse("10.1.2.3"), NetworkServices.ResolveToAddress("10.1.2.3", AddressFamily.InterNetwork));
            Assert.Equal(IPAddress.Loopback, NetworkServices.ResolveToAddress("localhost", AddressFamily.InterNetwork));
        }
    }
}
