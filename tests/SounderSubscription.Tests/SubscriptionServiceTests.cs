/*
 * Runs a real SubscriptionService against a UdpClient bound to a free loopback port, which plays
 * the sounder: each test reads the service's requests from that socket and answers them. The
 * 15-second receive timeout makes a service that never sends fail the test rather than hang it,
 * and Dispose stops the service before closing the peer.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Torrimex.Navsuite.SounderSubscription.Tests
{
    /// <summary>Runs a SubscriptionService against a UDP socket on this machine that plays the sounder.</summary>
    public class SubscriptionServiceTests : IDisposable
    {
        readonly UdpClient _Peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        readonly SubscriptionService _Service = new SubscriptionService();
        readonly PingClientSubscription _Subscription;

        public SubscriptionServiceTests()
        {
            _Peer.Client.ReceiveTimeout = 15000;
            // The subscription points at the peer's own endpoint, so every request the service
            // sends lands on _Peer.
            _Subscription = new PingClientSubscription((IPEndPoint)_Peer.Client.LocalEndPoint, _Service);
            _Subscription.Range = 3000;
            _Subscription.Samples = 1200;
        }

        public void Dispose()
        {
            _Service.Stop();
            _Peer.Close();
        }

        string ReceiveRequest(out IPEndPoint sender)
        {
            sender = new IPEndPoint(IPAddress.Any, 0);
            // The client writes its platform's line ends.
            return Encoding.ASCII.GetString(_Peer.Receive(ref sender)).Replace("\r\n", "\n");
        }

        void Send(string message, IPEndPoint target)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(message);
            _Peer.Send(bytes, bytes.Length, target);
        }

        [Fact]
        public void UpdateSubscription_SendsTheNewRange()
        {
            _Service.AddSubscription(_Subscription);
            IPEndPoint client;
            string subscribe = ReceiveRequest(out client);
            // With line ends turned to \n, each header is matched as a whole line between two \n.
            Assert.StartsWith("POST * PING/1.1\n", subscribe);
            Assert.Contains("\nAction: Subscribe\n", subscribe);
            Assert.Contains("\nRange: 3000\n", subscribe);
            Assert.Contains("\nSamples: 1200\n", subscribe);

            // The reply goes back to the endpoint the request came from.
            Send("PING/1.1 200 OK\r\nAction: Subscribe\r\nCache_Control: max-age=60\r\n\r\n", client);
            string update = null;
            Stopwatch watch = Stopwatch.StartNew();
            while (update == null && watch.Elapsed < TimeSpan.FromSeconds(10))
            {
                // The service reads one datagram a turn, so the pings go on until the update comes.
                Send("PING/1.1 200 OK\r\nAction: PingData\r\n\r\n<ping><depth>42</depth></ping>", client);
                Thread.Sleep(50);
                // Range is changed once, after a ping has moved the subscription to
                // ReceivingPingData; checking for 3000 keeps later turns from sending more
                // updates.
                if (_Subscription.CurrentState == SubscriptionState.ReceivingPingData && _Subscription.Range == 3000)
                {
                    _Subscription.Range = 500;
                    _Subscription.UpdateSubscription();
                }
                // Reading only when a datagram is waiting keeps the loop from blocking on Receive.
                if (_Peer.Available > 0)
                {
                    update = ReceiveRequest(out client);
                }
            }

            Assert.NotNull(update);
            Assert.Contains("\nAction: UpdateSubscription\n", update);
            Assert.Contains("\nRange: 500\n", update);
        }

        [Fact]
        public void UnreadablePing_LeavesTheServiceListening()
        {
            ManualResetEvent pinged = new ManualResetEvent(false);
            _Subscription.OnPingDataEvent += (sender, args) => pinged.Set();
            _Service.AddSubscription(_Subscription);
            IPEndPoint client;
            ReceiveRequest(out client);

            // The first ping's depth 12.5 is not an integer; the test passes only if the second
            // ping still raises OnPingDataEvent.
            Send("PING/1.1 200 OK\r\nAction: PingData\r\n\r\n<ping><depth>12.5</depth></ping>", client);
            Send("PING/1.1 200 OK\r\nAction: PingData\r\n\r\n<ping><depth>42</depth></ping>", client);

            Assert.True(pinged.WaitOne(TimeSpan.FromSeconds(5)), "no ping after an unreadable one");
        }

        [Fact]
        public void SilentSounder_EndsTheSubscriptionThroughFatalSocketException()
        {
            ManualResetEvent fatal = new ManualResetEvent(false);
            _Subscription.FatalSocketException += (sender, args) => fatal.Set();

            // The peer never replies; the test waits up to 15 seconds for FatalSocketException,
            // then up to 5 for the socket to be cleared, and after another half second expects
            // NotSubscribed.
            _Service.AddSubscription(_Subscription);

            Assert.True(fatal.WaitOne(TimeSpan.FromSeconds(15)), "no FatalSocketException");
            Stopwatch watch = Stopwatch.StartNew();
            while (_Subscription.SounderSocket != null && watch.Elapsed < TimeSpan.FromSeconds(5))
            {
                Thread.Sleep(50);
            }
            Assert.Null(_Subscription.SounderSocket);
            Thread.Sleep(500);
            Assert.Equal(SubscriptionState.NotSubscribed, _Subscription.CurrentState);
        }
    }
}
