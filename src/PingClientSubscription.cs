using System;
using System.Collections;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Xml;
using System.Text;
using System.Diagnostics;
using Torrimex.Navsuite.SounderCommon;
using Torrimex.Navsuite.Common;
using Torrimex.Navsuite.Logging;


namespace Torrimex.Navsuite.SounderSubscription
{
    /// <summary>
    /// One UDP subscription to a sounder. SubscriptionService's thread drives it through Send and
    /// Listen, so parsing and event handlers run on that thread.
    /// </summary>
    public class PingClientSubscription : ISounderPingSubscription
    {
        private string _Name;

        public string Name
        {
            get { return _Name; }
            set { _Name = value; }
        }

        private int _ID;

        public int ID
        {
            get { return _ID; }
            set { _ID = value; }
        }

        //In general we ask the sounder for data every 30 seconds
        private long _SubscriptionRefreshTime = DEFAULT_REFRESH_TIME;

        private SounderPingFrequencys _Frequency = SounderPingFrequencys.Low;
        private SubscriptionState _State = SubscriptionState.NotSubscribed;
        private int myPingCounter = 0;

        public bool IsSubscriptionActive
        {
            get
            {
                return true;
            }
        }

        public long LastPingTime
        {
            get
            {
                return _LastPingTime;
            }
            set
            {
                if (_LastPingTime != value)
                {
                    _LastPingTime = value;
                }
            }
        }

        uint _ACPToken;
        
        int _Offset;

        int _Range;

        int _Samples;

        long _SubscriptionExpiryTime;

        Guid _SounderSubID = Guid.Empty;

        Socket _SounderSocket;

        /// <summary>
        /// This is used to indicate that we need to update where our
        /// Subscription data is. The device may have changed.
        /// </summary>
        bool _UpdateRequired;

        public bool UpdateRequired
        {
            get { return _UpdateRequired; }
            set {
                if (_UpdateRequired != value)
                {
                    _UpdateRequired = value;
                }
            }
        }


        bool _InitialSendDone;

        public bool InitialSendDone
        {
            get { return _InitialSendDone; }
            set {
                if (_InitialSendDone != value)
                {
                    _InitialSendDone = value;
                }
            }
        }

        public Socket SounderSocket
        {
            get { return _SounderSocket; }
            set { _SounderSocket = value; }
        }

        /// <summary>
        /// The point in time when we think the subscription will expire
        /// </summary>
        public long SubscriptionExpiryTime
        {
            get { return _SubscriptionExpiryTime; }
            set { _SubscriptionExpiryTime = value; }
        }

        /// <summary>
        /// This is the time we set our Subscription Expiry to when
        /// we decide to renew it.
        /// </summary>
        public long SubscriptionRefreshTime
        {
            get { return _SubscriptionRefreshTime; }
        }

        /// <summary>
        /// Each read returns the current value and then increments it, so every built message
        /// carries a new number and any other read also uses up a number. The uint wraps to 0 after
        /// uint.MaxValue in the default unchecked context.
        /// </summary>
        uint ACPToken { get { return _ACPToken++; } }
        
        /// <summary>
        /// Splits the status line on single spaces.
        /// </summary>
        readonly char[] myHeaderDeliminators = { ' ' };

        #region properties
        
        public int Offset
        {
            get { return _Offset; }
            set
            {
                if (_Offset != value)
                {
                    _Offset = value;
                }
            }
        }

        public int Range
        {
            get { return _Range; }
            set
            {
                if (_Range != value)
                {
                    _Range = value;
                }
            }
        }

        public int Samples
        {
            get { return _Samples; }
            set { _Samples = value; }
        }

        public SounderPingFrequencys Frequency
        {
            get { return _Frequency; }
            set { _Frequency = value; }
        }

        public SubscriptionState CurrentState
        {
            get { return _State; }
            set
            {
                if (_State != value)
                {
                    _State = value;
                    // Raised only on an actual change, synchronously on the thread that sets the
                    // state.
                    OnSubscriptionStateChangeEvent(new SubscriptionStateChangeEventArgs(_State));
                }
            }
        }

        #endregion properties

        #region delegates

        public event EventHandler FatalSocketException;

        /// <summary>
        /// The state is set first, so listeners see NotSubscribed before the event. Stop then halts
        /// the service thread and unsubscribes and disposes every subscription, this one included,
        /// which leaves its socket null.
        /// </summary>
        protected void OnFatalSocketException()
        {
            // Mark the subscription as not subscribed, notify the listeners and stop the
            // subscription service so that the sounder can be restarted.
            CurrentState = SubscriptionState.NotSubscribed;
            if (FatalSocketException != null)
            {
                FatalSocketException(this, EventArgs.Empty);
            }
            _SounderSubscriptionService.Stop();
        }
        #endregion

 


        /// <param name="serverLocation">IP End point where the sounder is situated</param>
        public PingClientSubscription(IPEndPoint serverLocation, SubscriptionService sounderSubscriptionService)
        {
            _SounderSubscriptionService = sounderSubscriptionService;
            _SounderEndPoint = serverLocation;
            _EndPoint = new IPEndPoint(IPAddress.Any, 0);

            // Binding to port 0 lets the system pick a free local port. The same socket sends and
            // receives, so the sounder's replies come back to it.
            _SounderSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // Both timeouts are in milliseconds. A receive that times out is treated as fatal in
            // Listen.
            _SounderSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, SOCKET_TIMEOUT);
            _SounderSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, SOCKET_TIMEOUT);
            // The socket handle is also the key that SubscriptionService stores this subscription
            // under.
            SocketManager.Instance.RegisterSocket(_SounderSocket);
          
            _SounderSocket.Bind(new IPEndPoint(IPAddress.Any, 0));

            // No handler can be attached inside the constructor, so this change reaches no
            // listener.
            CurrentState = SubscriptionState.SearchingForSounder;
            // The wait for the first ping starts now, so a new subscription is not taken as silent.
            _LastPingTime = DateTime.Now.Ticks;
            TraceLogFilter.WriteLine(TraceLevel.Verbose, "PingClientSubscription constructor called");
            AddDiagnosticsRecord();
        }
        
        /// <summary>
        /// The method determines when the Subscription will expire.
        /// </summary>
        /// <param name="TTL">How long to add to the current time. (Seconds).</param>
        /// <remarks>This value will not be written back to the sounder unless the 
        /// subscription timeout is reset and the appropriate update methods are 
        /// called.</remarks>
        public void ResetSubcriptionTimeOut(long TTL)
        {
            // Example: TTL 30 gives now plus 30 × 10,000,000 = 300,000,000 ticks.
            _SubscriptionExpiryTime = DateTime.Now.Ticks + (TimeSpan.TicksPerSecond * TTL);
            TraceLogFilter.WriteLine(TraceLevel.Verbose, "Sounder Updated Subscription timeout setting");
        }

        /// <summary>
        /// Parses the headers of a received datagram and processes the message.
        /// </summary>
        /// <param name="message">The memory stream that contains the datagram</param>
        public void ProcessRxMessage(MemoryStream message)
        {
            //Reset the stream positon.
            message.Position = 0;

            // ASCII covers both the headers and any XML body after them. The same reader is passed
            // on, so the body is read from where the headers ended.
            StreamReader sr = new StreamReader(message, Encoding.ASCII);

            //parse the headers into a dictionary
            IDictionary HeaderDictionary = ParseMessageHeaders(sr);
            
            //based on the hashTable Process the message payload
            ProcessMessageHeaders(HeaderDictionary, sr);
            
        }

        /// <summary>Builds a SUBSCRIBE or UPDATESUBSCRIPTION message.</summary>
        private byte[] BuildMessage(bool isSubscribe)
        {
            // The data-messages are ASCII.
            StreamWriter sw = new StreamWriter(new MemoryStream(128), Encoding.ASCII);
            sw.BaseStream.Position = 0;
            // Example: "POST * PING/1.1", "ACP: 7", "Offset: 0", "Range: 100", "Samples: 500",
            // "Frequency: n", "Action: Subscribe", then an empty line that ends the header block.
            sw.WriteLine("POST * PING/1.1");
            sw.WriteLine("ACP: {0}", ACPToken);

            sw.WriteLine("Offset: {0}", _Offset);
            sw.WriteLine("Range: {0}", _Range);
            sw.WriteLine("Samples: {0}", _Samples);
            // Sent as the enum's integer value, not its name.
            sw.WriteLine("Frequency: {0}", (int)_Frequency);
            if (!isSubscribe)
            {
                sw.WriteLine("Action: UpdateSubscription");
            }
            else
            {
                sw.WriteLine("Action: Subscribe");
            }
            sw.WriteLine();
            sw.Flush();

            // ToArray copies only the bytes written, not the 128-byte starting capacity.
            return (sw.BaseStream as MemoryStream).ToArray();
        }

        /// <summary>Builds an UNSUBSCRIBE message.</summary>
        public byte[] BuildUnSubscribeMessage()
        {
            // The data-messages are ASCII.
            StreamWriter sw = new StreamWriter(new MemoryStream(128), Encoding.ASCII);

            sw.WriteLine("POST * PING/1.1");
            // Unsubscribe also uses up an ACP number. The other fields are sent as zeros.
            sw.WriteLine("ACP: {0}", ACPToken);

            sw.WriteLine("Offset: {0}", 0);
            sw.WriteLine("Range: {0}", 0);
            sw.WriteLine("Samples: {0}", 0);
            sw.WriteLine("Frequency: {0}", 0);

            sw.WriteLine("Action: Unsubscribe");

            sw.WriteLine();
            sw.Flush();
            
            return (sw.BaseStream as MemoryStream).ToArray();
        }

        public void UpdateSubscription()
        {
            // While searching, Send builds a Subscribe anyway. In any other state, UpdateRequired
            // makes the service thread send, and the state is no longer SearchingForSounder, so
            // the message is an UpdateSubscription.
            if (CurrentState != SubscriptionState.SearchingForSounder)
            {
                _UpdateRequired = true;
                CurrentState = SubscriptionState.UpdatingSubscription;
            }
        }

        #region Sounder Ping Event Handling

        public event PingDataEvent OnPingDataEvent
        {
            add { _PingDataDelegate += value; }
            remove { _PingDataDelegate -= value; }
        }

        public event SubscriptionStateChangeEvent CurrentStateChanged
        {
            add { _SubscriptionStateChangeDelegate += value; }
            remove { _SubscriptionStateChangeDelegate -= value; }
        }

        private PingDataEvent _PingDataDelegate = null;
        private SubscriptionStateChangeEvent _SubscriptionStateChangeDelegate = null;

        #region event helpers

        void OnPingEvented(SounderPingEventArgs args)
        {
            if (_PingDataDelegate != null)
            {
                _PingDataDelegate(this, args);
            }
        }

        void OnSubscriptionStateChangeEvent(SubscriptionStateChangeEventArgs args)
        {
            if (_SubscriptionStateChangeDelegate != null)
            {
                _SubscriptionStateChangeDelegate(this, args);
            }
        }

        #endregion event helpers

        #endregion Sounder Ping Event Handling

        /// <summary>Constructs a header list, ends when a zero-length line is encountered.</summary>
        /// <returns></returns>
        IDictionary ParseMessageHeaders(TextReader input)
        {
            IDictionary headers = null;

            // get status line
            string statusLine = input.ReadLine();

            // guard against null message
            if (statusLine == null)
            {
                return null;
            }

            // Original Line, looks like 100 BLAH
            string[] statusParts = statusLine.Split(myHeaderDeliminators, 3);
            // Limiting the split to three parts keeps the spaces inside the status message. A line
            // with fewer than three parts, or with a first part other than "PING/1.1", makes the
            // whole datagram ignored.
            if (statusParts.Length < 3) return null;

            //make sure we actually got the right line by checking its in the correct
            //format in our case "PING/1.1" + "<STATUS NUMBER>"
            if (statusParts[0].Equals("PING/1.1"))
            {
                if (headers == null)
                {
                    headers = new ListDictionary();
                }
                //this is what will distiguish if we have data chunk in the ping packet.
                headers["ACTION"] = "ERROR";
                headers["STATUSCODE"] = statusParts[1];
                headers["STATUSMESSAGE"] = statusParts[2];
            }
            else
            {
                return null;
            }

            //Process the rest of the message in to the dictioanry
            if (headers["STATUSCODE"].Equals("200"))
            {
                string tLine;

                while ((tLine = input.ReadLine()) != null)
                {
                    // An empty line ends the headers and leaves the reader at the start of the
                    // body.
                    if (tLine.Length == 0) break;

                    int tDelimOffset = tLine.IndexOf(':', 0);

                    // Lines with no colon, or starting with one, are skipped.
                    if (tDelimOffset > 0)
                    {
                        if (headers == null)
                        {
                            headers = new ListDictionary();
                        }


                        string[] header =
                            {
                                tLine.Substring(0, tDelimOffset).Trim(),
                                tLine.Substring(tDelimOffset + 1, tLine.Length - (tDelimOffset + 1)).Trim()
                            };

                        // Names and values are upper-cased, so "Cache_Control: max-age=60" is
                        // stored as CACHE_CONTROL = "MAX-AGE=60". A repeated name keeps its last
                        // value.
                        headers[header[0].ToUpper()] = header[1].ToUpper();
                    }
                }
            }
            else
            {
                // ReadToEnd consumes the body so it appears in the log.
                TraceLogFilter.WriteLine(TraceLevel.Warning,"PING server response Error {0}\r\n Message Body:{1} ", statusLine, input.ReadToEnd());
            }
            return headers;

        }

        //this method will take in the message headers and will call the appropriate
        //method to do the message processing.
        void ProcessMessageHeaders(IDictionary header, TextReader data)
        {
            //Nothing to process when the headers could not be parsed.
            if (header == null)
            {
                return;
            }

            string resultaction = header["ACTION"] as string;


            // check to see if it was an error,
            if (header["STATUSCODE"].Equals("200"))
            {
                // A subscribe reply does not change the state. The state stays SearchingForSounder
                // until ping data arrives, so Send keeps building Subscribe messages until then.
                if (resultaction == "SUBSCRIBE" || resultaction == "UPDATESUBSCRIPTION")
                {
                    //here we need to do a few things,
                    //1. Extract the cache control value that tells us how long the subscription is valid for.
                    string cachecontrolstring = (string)header["CACHE_CONTROL"];

                    //2.divide the cache control by 2, this is the 'rule' used to build .net applications that
                    //cache ones own web service data, this result is in seconds.

                    string[] split = cachecontrolstring.Split("=".ToCharArray());
                    // Example: "MAX-AGE=60" splits to "60", giving 60 / 2 = 30 seconds; 61 also
                    // gives 30. A missing header, a missing "=" or a non-numeric value throws, and
                    // Listen does not catch that. This value is also the silence window in
                    // SubscriptionService.NoDataComingIn.
                    _SubscriptionRefreshTime = (long.Parse(split[1]) / CACHE_CONTROL_FACTOR);

                    //reset our own subscription time expiry time so everything is syncronized.
                    //this means that we will resubscribe when the subscription is reaching its expiry
                    //time rather than when the sounders is
                    ResetSubcriptionTimeOut(_SubscriptionRefreshTime);
                }
                else if (resultaction == "UNSUBSCRIBE")
                {
                    CurrentState = SubscriptionState.NotSubscribed;
                }
                else if (resultaction == "PINGDATA")
                {
                    CurrentState = SubscriptionState.ReceivingPingData;
                    ProcessPingData(data);
                }
                else if (resultaction == "EXPIRED")
                {
                    CurrentState = SubscriptionState.NotSubscribed;
                    TraceLogFilter.WriteLine(TraceLevel.Warning,"Sounder Subscription Expired ");
                }
                else
                {
                    TraceLogFilter.WriteLine(TraceLevel.Warning,"Unknown action returned from sounder in ProcessMessageHeaders");
                }
            }
            else if (resultaction == "ERROR")
            {
                // we have an error from the sounder
                CurrentState = SubscriptionState.InvalidRxBuffer;
            }
            else
            {
                TraceLogFilter.WriteLine(TraceLevel.Warning,"Status code returned in ProcessMessageHeaders was not correct ");
            }
        }

        #region fields

        /// <summary>
        /// Static, so all instances share one buffer. Listen copies each datagram out before
        /// parsing. Datagrams longer than 4096 bytes do not fit.
        /// </summary>
        static byte[] _ReceiveBuffer = new byte[4096];

        const long CACHE_CONTROL_FACTOR = 2;
        const long DEFAULT_REFRESH_TIME = 30;	// in seconds (30 seconds is pretty reasonable)
        /// <summary>
        /// Milliseconds, for the socket receive and send timeouts: 10 seconds.
        /// </summary>
        const int SOCKET_TIMEOUT = 10000;



        EndPoint _SounderEndPoint;
        EndPoint _EndPoint;
        SubscriptionService _SounderSubscriptionService;



        #endregion fields

        #region processing message data

        protected void ProcessPingData(TextReader data)
        {
            byte[] raw = null;
            Fish[] fishes = null;

            int depth = 0;
            int maxAmplitude = 0;
            int noiseFloor = 0;
            int offset = 0;
            int range = 0;
            int samples = 0;
            bool mixed = false;

            SounderPingFrequencys frequency = SounderPingFrequencys.Low;

            // at this point the data stream has the position where we can start reading the XML data.

            XmlTextReader reader = new XmlTextReader(data);
            reader.WhitespaceHandling = WhitespaceHandling.None; // Return no Whitespace nodes
            reader.XmlResolver = null; // This line of code prevents XXE attack
            // keep reading data from the buffer till we reach the end. Not all
            // of the following options need to be present;

            while (reader.Read())
            {
                // Lower-casing makes tag matching case-insensitive.
                string tagName = reader.Name.ToLower();

                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                        // A value that fails int.Parse throws out of this method, and no ping
                        // event is raised.
                        if (tagName == "depth")
                            depth = int.Parse(reader.ReadString());
                        else if (tagName == "maxamplitude")
                            maxAmplitude = int.Parse(reader.ReadString());
                        else if (tagName == "noisefloor")
                            noiseFloor = int.Parse(reader.ReadString());
                        else if (tagName == "range")
                            range = int.Parse(reader.ReadString());
                        else if (tagName == "samples")
                        {
                            samples = int.Parse(reader.ReadString());
                            // The received sample count sizes the buffer only if the samples
                            // element comes before data. Otherwise data is sized by this
                            // subscription's own Samples.
                            raw = new byte[samples];
                        }
                        else if (tagName == "offset")
                            offset = int.Parse(reader.ReadString());
                        else if (tagName == "frequency")
                        {
                            if (reader.MoveToFirstAttribute())
                            {
                                string modeValue = reader.GetAttribute("mode");
                                if (modeValue != null)
                                {
                                    mixed = modeValue.ToLower().Equals("mixed");
                                }
                            }
                            // Case-insensitive; an unknown name throws ArgumentException. A mode
                            // attribute of "mixed", in any case, sets mixed.
                            frequency = (SounderPingFrequencys)Enum.Parse(typeof(SounderPingFrequencys), reader.ReadString(), true);
                        }
                        else if (tagName == "data")
                        {
                            if (raw == null)
                            {
                                raw = new byte[_Samples];
                            }
                            //returns number of bytes copied.
                            int decodedLength = reader.ReadBase64(raw, 0, raw.Length);
                            if (decodedLength > Samples)
                            {
                                TraceLogFilter.WriteLine(TraceLevel.Warning,"Decoded Ping data greater than number of samples expected Length{0}\nNum Samples{1} ", decodedLength, samples);
                            }
                        }
                        else if (tagName == "fishlist")
                        {
                            // fishcount is required: a missing attribute makes Int32.Parse throw.
                            int fishlength = Int32.Parse(reader.GetAttribute("fishcount"));
                            if (fishlength > 0)
                            {
                                List<Fish> fishRecords = new List<Fish>();

                                // now we process up to that many fish records.
                                bool complete = true;
                                // Reading stops after the first incomplete record, which is still
                                // added with default values in the fields it lacked. Fish elements
                                // past fishcount are left to the outer loop, where a depth inside
                                // them overwrites the ping depth.
                                for (; fishlength > 0 && complete; --fishlength)
                                {
                                    Fish fish = default(Fish);
                                    complete = ProcessFish(reader, ref fish);
                                    fishRecords.Add(fish);
                                }

                                // Example: fishcount 3, with a second record lacking depth, yields
                                // two records stored as [second, first].
                                fishRecords.Reverse();
                                fishes = fishRecords.ToArray();
                            }

                        }
                        break;

                }
            }

            // Only ping data updates this. NoDataComingIn measures silence from it.
            _LastPingTime = DateTime.Now.Ticks;

            OnPingEvented(new SounderPingEventArgs(
                ++myPingCounter,		// counts number of pings (for profile, recording)
                depth,
                maxAmplitude,
                noiseFloor,
                offset,
                range,
                samples,
                frequency,
                mixed,
                raw,
                fishes));

            // The counter restarts after 1000, so listeners see ping numbers 1 to 1000 repeating.
            if (myPingCounter >= 1000)
            {
                TraceLogFilter.WriteLine(TraceLevel.Info,"{2} Sounder Subscription Rx'd [{0}] pings {1} ",myPingCounter,DateTime.Now.ToString("hh:mm:ssss"),this._SounderSocket.Handle.ToInt32());
                myPingCounter = 0;
            }   
        }

        //process the fish message block.
        //the return value tells the caller whether a complete fish record was read.
        protected bool ProcessFish(XmlTextReader xml, ref Fish fish)
        {
            int count = 0;

            while (xml.Read())
            {
                string tagName = xml.Name.ToLower();

                switch (xml.NodeType)
                {
                    case XmlNodeType.Element:
                        if (tagName == "size")
                        {
                            fish._Size = int.Parse(xml.ReadString());
                            count++;
                        }
                        else if (tagName == "depth")
                        {
                            fish._Depth = int.Parse(xml.ReadString());
                            count++;
                        }
                        break;
                    case XmlNodeType.EndElement:
                        if (tagName == "fish")
                        {
                            // True when two size or depth values were read before </fish>. Running
                            // out of input returns false.
                            return count == 2;
                        }
                        break;
                }
            }
            return false;
        }


        #endregion

        long _LastPingTime;

        #region ISubscription Members

        internal long ExpiryTime { get { return _ExpiryTime; } }
        #endregion

        private long _ExpiryTime;
        private bool _Disposed;

        private void AddDiagnosticsRecord()
        {
            _SounderSubID = Guid.NewGuid();
        }

        /// <summary>
        /// Waits up to the socket timeout for a datagram from the sounder and processes it.
        /// </summary>
        public void Listen()
        {
            try
            {
                if (_SounderSocket != null)
                {
                    // Blocks up to SOCKET_TIMEOUT. _EndPoint is overwritten with the sender's
                    // address.
                    int received = _SounderSocket.ReceiveFrom(_ReceiveBuffer, 0, _ReceiveBuffer.Length, SocketFlags.None, ref _EndPoint);
                    if (received > 0)
                    {
                        // The copy gives the stream its own array, apart from the shared static
                        // buffer.
                        byte[] datagram = new byte[received];
                        Buffer.BlockCopy(_ReceiveBuffer, 0, datagram, 0, received);
                        MemoryStream message = new MemoryStream(datagram, 0, received, false);
                        message.Position = 0;
                        ProcessRxMessage(message);
                    }
                }
            }
            catch (SocketException ex)
            {
                // ErrorCode holds the Windows socket error, which compares directly with
                // SocketError values. OperationAborted is ignored, as is every error other than
                // timeout and reset. A 10-second silence counts as fatal and stops the whole
                // service. Parsing exceptions are not caught here.
                if (ex.ErrorCode != (int)SocketError.OperationAborted)
                {
                    if (ex.ErrorCode == (int)SocketError.TimedOut || ex.ErrorCode == (int)SocketError.ConnectionReset)
                    {
                        CurrentState = SubscriptionState.Error;
                        TraceLogFilter.WriteLine(TraceLevel.Error, ex.ToString());
                        OnFatalSocketException();
                    }
                }
            }
        }

        /// <summary>
        /// Sends a Subscribe message while searching for the sounder, otherwise an
        /// UpdateSubscription message.
        /// </summary>
        public void Send()
        {
            try
            {
                if (_SounderSocket != null)
                {

                    byte[] sendBuffer;
                    // Decided by _State directly. Searching gives a Subscribe and marks the
                    // initial send done; every other state, Error included, gives an
                    // UpdateSubscription.
                    if (_State == SubscriptionState.SearchingForSounder)
                    {
                        sendBuffer = BuildMessage(true);
                        _InitialSendDone = true;
                    }
                    else
                    {
                        sendBuffer = BuildMessage(false);
                    }

                    _SounderSocket.SendTo(sendBuffer, 0, sendBuffer.Length, SocketFlags.None, _SounderEndPoint);
               }
            }
            catch (SocketException ex)
            {
                if (ex.ErrorCode != (int)SocketError.OperationAborted)
                {
                    if (ex.ErrorCode == (int)SocketError.TimedOut || ex.ErrorCode == (int)SocketError.ConnectionReset)
                    {
                        CurrentState = SubscriptionState.Error;
                        
                        // Log the exception
                        TraceLogFilter.WriteLine(TraceLevel.Error, ex.ToString());
                        OnFatalSocketException();
                    }
                }
            }
        }

        
        /// <summary>
        /// Sends an Unsubscribe message to the sounder.
        /// </summary>
        public void SendUnSubscribe()
        {
            try
            {
                if (_SounderSocket != null)
                {
                    byte[] sendBuffer = BuildUnSubscribeMessage();

                    _SounderSocket.SendTo(sendBuffer, 0, sendBuffer.Length, SocketFlags.None, _SounderEndPoint);
                }
            }
            catch (SocketException ex)
            {
                if (ex.ErrorCode != (int)SocketError.OperationAborted)
                {
                    // Failures here are never fatal; only a connection reset is logged.
                    if (ex.ErrorCode == (int)SocketError.ConnectionReset)
                    {
                        TraceLogFilter.WriteLine(TraceLevel.Error, ex.ToString());
                    }
                }
            }
        }

        public static TraceLogFilter TraceLogFilter=TraceLoggingFilters.TraceLogFilters.PingClientSubscription;

        #region Dispose Pattern
        public void Dispose()
        {
            _Disposed = true;
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                // ShutDown nulls the socket, so SubscriptionService removes a subscription by its
                // handle before disposing it.
                ShutDown();

                _SounderEndPoint = null;
                _EndPoint = null;
            }
        }

        public void ShutDown()
        {
            // Only a bound socket is shut down, unregistered and closed. The field is cleared
            // either way, so later Send, Listen, SendUnSubscribe and ShutDown calls do nothing.
            if (_SounderSocket != null && _SounderSocket.IsBound)
            {
                _SounderSocket.Shutdown(SocketShutdown.Both);
                SocketManager.Instance.UnregisterSocket(_SounderSocket);
                _SounderSocket.Close();
            }
            _SounderSocket = null;
        }

        #endregion
    }
}
