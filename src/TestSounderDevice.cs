/*
 * A process-wide singleton that watches for the sounder on a background thread. About every ten
 * seconds, when the network is available, it pings a configured address with a one-second timeout;
 * on success it records the endpoint and raises SounderDiscovered on that thread.
 * CreateSubscription uses the recorded endpoint to build ping-client subscriptions registered with
 * one subscription service, and returns null until a ping has succeeded. A subscription's fatal
 * socket error makes it ping again, clear the endpoint if that ping fails, and forward the error
 * through FatalSocketException. Instance methods lock the object itself, the same lock the
 * synchronized event accessors take.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;

using Torrimex.Navsuite.Common;
using Torrimex.Navsuite.Logging;
using Torrimex.Toolkit.ExceptionManagement;

namespace Torrimex.Navsuite.SounderSubscription
{
	public class TestSounderDevice
	{
		#region Event class delegates

		public delegate void SounderDiscoveredEventHandler(object sender, SounderDiscoveredEventArgs args);
        /// <summary>
        /// Backing delegate for SounderDiscovered; the checker reads it under the instance lock
        /// before raising it.
        /// </summary>
        SounderDiscoveredEventHandler _SounderDiscovered;
        public event SounderDiscoveredEventHandler SounderDiscovered
        {
            // Synchronized instance accessors lock this object, the lock CheckIfSounderAvailable
            // holds during its ping, so adding or removing a handler can wait up to the one-second
            // timeout.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { _SounderDiscovered += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { _SounderDiscovered -= value; }
        }

		#endregion Event class delegates

		#region Static members

		/// <summary>
		/// Set once in the static constructor from SOUNDER_IP_ADDRESS, with the built-in default
		/// used when that variable is unset.
		/// </summary>
		static readonly string _SounderIPAddress;
		static TestSounderDevice _Instance;

        #endregion Static members

        #region IP members

        /// <summary>
        /// Null until the first start; StartSounderAvailabilityCheckThread creates a thread only
        /// while this is null.
        /// </summary>
        Thread _SounderAvailabilityCheckThread;
        /// <summary>
        /// Sounder endpoint, null until a ping succeeds; CreateSubscription builds nothing while it
        /// is null, and SetSounderUnavailable clears it.
        /// </summary>
        IPEndPoint _ServerLocation;

        internal SubscriptionService _SubscriptionService;

        #endregion IP members

        #region Singleton

        static TestSounderDevice()
        {
            // A host name passes Ping.Send, but IPAddress.Parse then throws on it, so the checker
            // publishes an exception instead of recording an endpoint.
            _SounderIPAddress = Environment.GetEnvironmentVariable("SOUNDER_IP_ADDRESS") ?? "192.168.6.151"; //pinging not supported by some sounders
            // Created here, so Instance is never null and every caller shares one device, one
            // checker thread and one subscription service.
            _Instance = new TestSounderDevice();
        }

        TestSounderDevice()
        {
            _SubscriptionService = new SubscriptionService();
        }

        public static TestSounderDevice Instance
        {
            [DebuggerStepThrough]
            get
            {
                return _Instance;
            }
        }

        #endregion Singleton

        #region Start/Stop

        public void StartSounderAvailabilityCheckThread()
        {
            lock (this)
            {
                if (_SounderAvailabilityCheckThread == null)
                {
                    _SounderAvailabilityCheckThread = new Thread(new ThreadStart(SounderAvailabilityCheckerThread));
                    _SounderAvailabilityCheckThread.Name = @"SounderAvailabilityCheckerThread";
                    // Background, so the endless checker loop does not keep the process alive
                    // after the form closes.
                    _SounderAvailabilityCheckThread.IsBackground = true;
                    _SounderAvailabilityCheckThread.Start();
                }
            }
        }

        public void StopSounderAvailabilityCheckThread()
        {
            // Takes the same lock as the start, so a stop cannot interleave with a start in
            // progress.
            lock (this)
            {
                ThreadKiller.Kill(ref _SounderAvailabilityCheckThread);
            }
        }

        #endregion Start/Stop

        #region Event Handling

        #region FatalSocketException
        event EventHandler _FatalSocketException;
        public event EventHandler FatalSocketException
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { _FatalSocketException += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { _FatalSocketException -= value; }
        }
        protected void OnFatalSocketException(object sender, EventArgs e)
        {
            // Handlers are copied to a local first, so a removal after the null test cannot leave
            // the call on null.
            EventHandler handlers = _FatalSocketException;
            if (handlers != null)
            {
                handlers(sender, e);
            }
        } // OnFatalSocketException
        #endregion FatalSocketException

        #endregion Event Handling

        #region Public Methods

        #region PING-CLIENTSOUNDERSUBSCRIPTION methods

        #region CreateSubscription
        public ISounderPingSubscription CreateSubscription()
        {
            lock (this)
            {
                if (_ServerLocation != null)
                {
                    PingClientSubscription subscr = new PingClientSubscription(_ServerLocation, _SubscriptionService);
                     // Each subscription's fatal socket error goes through the device, which
                     // checks the sounder again before passing the error on.
                     subscr.FatalSocketException += new EventHandler( sounderSub_FatalSocketException );
                    _SubscriptionService.AddSubscription(subscr);

                    return subscr;
                }
                TraceLogFilter.Default.WriteLine(TraceLevel.Warning, @"Tried to Create Sounder PingCLientSubscription but ServerLocation was null");
                return null;
            }
        }

        private void sounderSub_FatalSocketException(object sender, EventArgs e)
        {
            SetSounderUnavailable();
            // Availability is settled first, so FatalSocketException handlers already see
            // _ServerLocation cleared if the new ping failed; the failing subscription stays the
            // sender.
            OnFatalSocketException(sender, e);
        }
        #endregion CreateSubscription

        #region ShutDown
        public void ShutDown()
        {
            StopSounderAvailabilityCheckThread();

            if (_SubscriptionService != null)
            {
                // After this CreateSubscription and ShutDownSubs find _SubscriptionService null;
                // there is no way to restart the service.
                _SubscriptionService.Dispose();
                _SubscriptionService = null;
            }
        }
        #endregion ShutDown
        #endregion PING-CLIENTSOUNDERSUBSCRIPTION methods

        #endregion Public Methods

        #region SounderAvailabilityCheckerThread

        /// <summary>
        /// Loops until the thread is aborted or interrupted. Any other exception is published and
        /// skips the ten-second sleep, so the next check starts at once.
        /// </summary>
        void SounderAvailabilityCheckerThread()
        {
            ThreadMonitor.LogThreadID(Thread.CurrentThread);

            while (true)
            {
                try
                {
                    CheckIfSounderAvailable();

                    // Sleep for ten seconds to allow time for other threads to get
                    // their work done. We do not need to run this thread constantly.
                    // Sleep for 10s since there been a lot of wifi connect/disconnect events
                    // to avoid confusion.
                    Thread.Sleep(10000); 
                }
                catch (ThreadAbortException)
                {
                    break;
                }
                catch (ThreadInterruptedException)
                {
                    // An interrupt, for instance during Sleep, ends the loop and with it the
                    // thread.
                    break;
                }
                catch (Exception ex)
                {
                    // Publish exceptions to the Exception Manager so they can be reviewed later.
                    ExceptionManager.Publish(ex);
                }
            }
        } // SounderAvailabilityCheckerThread

        #endregion SounderAvailabilityCheckerThread

        #region Check Sounder Availability

        // We use Ping.Send to see whether the sounder is available.
        // If we don't get a reply back, we assume it is not there.
        // Note that this call is blocking since it uses Ping.Send
        void CheckIfSounderAvailable()
        {
            // Do we have a network connection?  no wireless, no need to check
            if (!NetworkAvailabilityHandler.Instance.IsNetworkAvailable)
            {
                // Without a network nothing is pinged, and _ServerLocation keeps its last value.
                return;
            }

            TraceLogFilter.Default.WriteLine(TraceLevel.Verbose, "Checking whether sounder can be pinged");
            SounderDiscoveredEventHandler discovered = null;
            // The lock is held across the ping, so CreateSubscription, SetSounderUnavailable and
            // the event accessors wait up to the one-second timeout.
            lock (this)
            {
                using (System.Net.NetworkInformation.Ping ping = new System.Net.NetworkInformation.Ping())
                {
                    // Ping.Send can throw, for instance on a name that does not resolve; that
                    // reaches the loop's general catch.
                    System.Net.NetworkInformation.PingReply reply = ping.Send(_SounderIPAddress, 1000);

                    // A failed reply leaves _ServerLocation as it was; only SetSounderUnavailable
                    // clears it.
                    if (reply.Status == System.Net.NetworkInformation.IPStatus.Success)
                    {
                        // Built from the pinged address and a fixed port, and rebuilt on each
                        // success.
                        _ServerLocation = new IPEndPoint(IPAddress.Parse(_SounderIPAddress), 52124);
                        // Taken on every success, so the event fires about every ten seconds while
                        // the sounder answers; handlers must tolerate repeats.
                        discovered = _SounderDiscovered;
                    }
                }
            }   // lock.

            // Raised after the lock is released. The form's handler waits on the UI thread through
            // Invoke, and the UI thread takes this lock to add or remove that handler, so holding
            // the lock here could leave both threads waiting.
            if (discovered != null)
            {
                TraceLogFilter.Default.WriteLine(TraceLevel.Verbose, "Firing Sounder Discovered Event now");
                // Raised on the checker thread from the copy taken under the lock, so a handler
                // removed since the check cannot leave it null.
                discovered(this, new SounderDiscoveredEventArgs());
            }
        }

        /// <summary>
        /// Takes no lock and leaves the checker thread and the service in place, unlike ShutDown;
        /// after ShutDown the null service makes this do nothing.
        /// </summary>
        public void ShutDownSubs()
        {
            if (_SubscriptionService != null)
            {
                _SubscriptionService.Stop();
            }
        }

        /// <summary>
        /// Called after a subscription's fatal socket error. It pings again under the lock before
        /// clearing anything, so if the sounder still answers within one second the endpoint is
        /// kept and new subscriptions can still be made.
        /// </summary>
        public void SetSounderUnavailable()
        {
            lock (this)
            {
                if (_ServerLocation != null)
                {
                    using (System.Net.NetworkInformation.Ping ping = new System.Net.NetworkInformation.Ping())
                    {
                        System.Net.NetworkInformation.PingReply reply = ping.Send(_SounderIPAddress, 1000);

                        if (reply.Status != System.Net.NetworkInformation.IPStatus.Success)
                        {
                            // From here CreateSubscription returns null until the checker's next
                            // successful ping sets the endpoint again.
                            _ServerLocation = null;
                        }
                    }
                }
            }
        }

        #endregion Check Sounder Availability
    }
}
