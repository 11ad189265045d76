// STAND-IN: this program stands in for the sounder (a sonar device), which is not here.
// It plays the device's side of the PING/1.1 subscription protocol on UDP 127.0.0.1:52124:
// it answers Subscribe, UpdateSubscription and Unsubscribe, and sends each subscriber pings
// computed from its request. It is not the device's firmware and renders no real echo.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Torrimex.Navsuite.SounderStandIn
{
    public class SounderStandIn
    {
        public const int PORT = 52124;
        const int PING_INTERVAL = 200;  // in milliseconds
        static readonly string[] FrequencyNames = { "Low", "High" };

        class Subscriber
        {
            public int Offset;
            public int Range;
            public int Samples;
            public int Frequency;
            public int PingNumber;
        }

        readonly Dictionary<IPEndPoint, Subscriber> _Subscribers = new Dictionary<IPEndPoint, Subscriber>();
        UdpClient _Udp;
        Thread _ReceiveThread;
        Thread _PingThread;
        volatile bool _Stopping;

        public void Start()
        {
            _Udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, PORT));
            _ReceiveThread = new Thread(ReceiveLoop) { IsBackground = true, Name = "StandInReceive" };
            _PingThread = new Thread(PingLoop) { IsBackground = true, Name = "StandInPing" };
            _ReceiveThread.Start();
            _PingThread.Start();
            Console.WriteLine("Sounder stand-in listening on {0}", _Udp.Client.LocalEndPoint);
        }

        public void Stop()
        {
            _Stopping = true;
            _Udp.Close();
            _ReceiveThread.Join();
            _PingThread.Join();
            lock (_Subscribers)
            {
                _Subscribers.Clear();
            }
        }

        void ReceiveLoop()
        {
            while (!_Stopping)
            {
                IPEndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                byte[] datagram;
                try
                {
                    datagram = _Udp.Receive(ref sender);
                }
                catch (SocketException)
                {
                    // A client's port that has gone away, or the socket closed by Stop.
                    continue;
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                HandleRequest(Encoding.ASCII.GetString(datagram).TrimEnd('\0'), sender);
            }
        }

        void HandleRequest(string request, IPEndPoint sender)
        {
            StringReader reader = new StringReader(request);
            if (reader.ReadLine() != "POST * PING/1.1")
            {
                Console.WriteLine("{0} sent an unreadable request", sender);
                return;
            }

            Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string line;
            while (!String.IsNullOrEmpty(line = reader.ReadLine()))
            {
                int colon = line.IndexOf(':');
                if (colon > 0)
                {
                    headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                }
            }

            string action;
            headers.TryGetValue("Action", out action);
            Subscriber asked = new Subscriber
            {
                Offset = Header(headers, "Offset"),
                Range = Header(headers, "Range"),
                Samples = Header(headers, "Samples"),
                Frequency = Header(headers, "Frequency")
            };
            Console.WriteLine("{0} {1}: Offset {2} Range {3} Samples {4} Frequency {5}", sender, action,
                asked.Offset, asked.Range, asked.Samples, asked.Frequency);

            string reply;
            if (action == "Subscribe" || action == "UpdateSubscription")
            {
                lock (_Subscribers)
                {
                    // An update keeps the subscriber's ping count.
                    Subscriber known;
                    if (_Subscribers.TryGetValue(sender, out known))
                    {
                        asked.PingNumber = known.PingNumber;
                    }
                    _Subscribers[sender] = asked;
                }
                reply = "PING/1.1 200 OK\r\nAction: " + action + "\r\nCache_Control: max-age=60\r\n\r\n";
            }
            else if (action == "Unsubscribe")
            {
                lock (_Subscribers)
                {
                    _Subscribers.Remove(sender);
                }
                reply = "PING/1.1 200 OK\r\nAction: Unsubscribe\r\n\r\n";
            }
            else
            {
                reply = "PING/1.1 400 Bad Request\r\n\r\n";
            }
            Send(reply, sender);
        }

        static int Header(Dictionary<string, string> headers, string name)
        {
            string value;
            int number;
            return headers.TryGetValue(name, out value) && Int32.TryParse(value, out number) ? number : 0;
        }

        void PingLoop()
        {
            while (!_Stopping)
            {
                Thread.Sleep(PING_INTERVAL);
                List<KeyValuePair<IPEndPoint, string>> pings = new List<KeyValuePair<IPEndPoint, string>>();
                lock (_Subscribers)
                {
                    foreach (KeyValuePair<IPEndPoint, Subscriber> entry in _Subscribers)
                    {
                        pings.Add(new KeyValuePair<IPEndPoint, string>(entry.Key, BuildPing(entry.Value)));
                    }
                }
                foreach (KeyValuePair<IPEndPoint, string> ping in pings)
                {
                    Send(ping.Value, ping.Key);
                }
            }
        }

        /// <summary>
        /// Builds the next ping for a subscriber: the bottom moves through the asked range from
        /// ping to ping, the echo peaks at the bottom's sample, and fish swim above it.
        /// </summary>
        static string BuildPing(Subscriber subscriber)
        {
            int number = ++subscriber.PingNumber;
            int range = Math.Max(subscriber.Range, 1);
            int depth = subscriber.Offset + range / 2 + (int)(range / 4 * Math.Sin(number / 10.0));

            byte[] data = new byte[Math.Max(subscriber.Samples, 0)];
            int noiseFloor = 10 + number % 5;
            int maxAmplitude = 0;
            double bottomSample = (double)(depth - subscriber.Offset) * data.Length / range;
            for (int index = 0; index < data.Length; index++)
            {
                double distance = (index - bottomSample) / 8.0;
                data[index] = (byte)(noiseFloor + (200 - noiseFloor) * Math.Exp(-distance * distance));
                maxAmplitude = Math.Max(maxAmplitude, data[index]);
            }

            int frequency = subscriber.Frequency;
            string frequencyName = frequency >= 0 && frequency < FrequencyNames.Length ? FrequencyNames[frequency] : frequency.ToString();
            StringBuilder ping = new StringBuilder("PING/1.1 200 OK\r\nAction: PingData\r\n\r\n<ping>");
            ping.AppendFormat("<depth>{0}</depth><maxamplitude>{1}</maxamplitude><noisefloor>{2}</noisefloor>", depth, maxAmplitude, noiseFloor);
            ping.AppendFormat("<offset>{0}</offset><range>{1}</range><samples>{2}</samples>", subscriber.Offset, subscriber.Range, subscriber.Samples);
            ping.AppendFormat("<frequency{0}>{1}</frequency>", number % 2 == 0 ? " mode=\"mixed\"" : "", frequencyName);
            ping.AppendFormat("<data>{0}</data>", Convert.ToBase64String(data));
            int fishCount = number % 4;
            ping.AppendFormat("<fishlist fishcount=\"{0}\">", fishCount);
            for (int fish = 1; fish <= fishCount; fish++)
            {
                ping.AppendFormat("<fish><size>{0}</size><depth>{1}</depth></fish>", 5 + (number + fish) % 20, subscriber.Offset + (depth - subscriber.Offset) * fish / (fishCount + 1));
            }
            ping.Append("</fishlist></ping>");
            return ping.ToString();
        }

        void Send(string message, IPEndPoint target)
        {
            try
            {
                byte[] bytes = Encoding.ASCII.GetBytes(message);
                _Udp.Send(bytes, bytes.Length, target);
            }
            catch (SocketException)
            {
                // The subscriber's port is gone; it is forgotten when it unsubscribes.
            }
            catch (ObjectDisposedException)
            {
                // Stopped while sending.
            }
        }

        static void Main()
        {
            SounderStandIn standIn = new SounderStandIn();
            standIn.Start();
            Console.WriteLine("Press Ctrl+C to stop.");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
