/*
 * Drives a PingClientSubscription with no socket: each test passes ProcessRxMessage one ASCII
 * datagram in a MemoryStream and checks the state, timing values and pings raised. A handler added
 * in the constructor collects every raised ping, and xUnit builds a new instance for each test, so
 * the list starts empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Torrimex.Navsuite.SounderCommon;
using Xunit;

namespace Torrimex.Navsuite.SounderSubscription.Tests
{
    /// <summary>Feeds ProcessRxMessage the datagrams a sounder sends.</summary>
    public class PingClientSubscriptionTests
    {
        readonly PingClientSubscription _Subscription =
            new PingClientSubscription(new IPEndPoint(IPAddress.Loopback, 52124), new SubscriptionService());
        readonly List<SounderPingEventArgs> _Pings = new List<SounderPingEventArgs>();

        public PingClientSubscriptionTests()
        {
            _Subscription.OnPingDataEvent += (sender, args) => _Pings.Add(args);
        }

        void Receive(string datagram)
        {
            _Subscription.ProcessRxMessage(new MemoryStream(Encoding.ASCII.GetBytes(datagram)));
        }

        [Fact]
        public void SubscribeReply_RefreshesAtHalfTheMaxAge()
        {
            Receive("PING/1.1 200 OK\r\nAction: Subscribe\r\nCache_Control: max-age=60\r\n\r\n");

            // A 60-second max-age should give a 30-second refresh and an expiry 28 to 30 seconds
            // from now; the lower bound allows for a slow run.
            Assert.Equal(30, _Subscription.SubscriptionRefreshTime);
            Assert.InRange(new TimeSpan(_Subscription.SubscriptionExpiryTime - DateTime.Now.Ticks).TotalSeconds, 28, 30);
        }

        [Fact]
        public void PingData_RaisesThePingWithItsValues()
        {
            _Subscription.Samples = 4;
            Receive("PING/1.1 200 OK\r\nAction: PingData\r\n\r\n<ping><depth>1234</depth><maxamplitude>200</maxamplitude>"
                + "<noisefloor>12</noisefloor><offset>10</offset><range>3000</range><samples>4</samples>"
                + "<frequency mode=\"Mixed\">hIGH</frequency><data>AQIDBA==</data><fishlist fishcount=\"2\">"
                + "<fish><size>5</size><depth>100</depth></fish><fish><size>7</size><depth>200</depth></fish>"
                + "</fishlist></ping>");

            SounderPingEventArgs ping = Assert.Single(_Pings);
            Assert.Equal(SubscriptionState.ReceivingPingData, _Subscription.CurrentState);
            // The ping number is expected to be 1 though the XML carries none; the other values
            // match the XML elements one for one.
            Assert.Equal(new[] { 1, 1234, 200, 12, 10, 3000, 4 },
                new[] { ping.PingNumber, ping.Depth, ping.MaxAmplitude, ping.NoiseFloor, ping.Offset, ping.Range, ping.Samples });
            // The odd case of hIGH and Mixed checks that both are read regardless of case.
            Assert.Equal(SounderPingFrequencys.High, ping.Frequency);
            Assert.True(ping.Mixed);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, ping.Data);
            // The code reverses the list it reads.
            Assert.Equal(new[] { 7, 5 }, Array.ConvertAll(ping.Fish, fish => fish._Size));
            Assert.Equal(new[] { 200, 100 }, Array.ConvertAll(ping.Fish, fish => fish._Depth));
        }

        /// <summary>
        /// No reply here may raise a ping: Expired and Unsubscribe should end the subscription, a
        /// 404 status should mark the buffer invalid, and an HTTP status line in place of PING/1.1
        /// should send it back to searching for the sounder.
        /// </summary>
        [Theory]
        [InlineData("PING/1.1 200 OK\r\nAction: Expired\r\n\r\n", SubscriptionState.NotSubscribed)]
        [InlineData("PING/1.1 200 OK\r\nAction: Unsubscribe\r\n\r\n", SubscriptionState.NotSubscribed)]
        [InlineData("PING/1.1 404 Not Found\r\n\r\nno such subscription", SubscriptionState.InvalidRxBuffer)]
        [InlineData("HTTP/1.1 200 OK\r\nAction: PingData\r\n\r\n<ping><depth>1</depth></ping>", SubscriptionState.SearchingForSounder)]
        public void Reply_SetsTheState(string datagram, SubscriptionState expected)
        {
            Receive(datagram);

            Assert.Equal(expected, _Subscription.CurrentState);
            Assert.Empty(_Pings);
        }
    }
}
