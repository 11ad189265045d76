using System;
using System.Threading;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Diagnostics;
using Torrimex.Navsuite.Services;
using Torrimex.Navsuite.Common;


namespace Torrimex.Navsuite.SounderSubscription
{
    /// <summary>
    /// Runs one background thread that polls every registered subscription in turn: it sends when
    /// needed, then waits for a reply.
    /// </summary>
    public class SubscriptionService
    {
        private bool _Disposed = false;
        public SubscriptionService()
        {

        }

        Dictionary<int, ISounderPingSubscription> _Subscriptions;
        private Thread _SubscriptionThread;
        private bool _Stopping = false;

        #region thread operations

        void StartSounderThread()
        {
            // Locking on this keeps a second thread from being started. A call while one is
            // running does nothing.
            lock (this)
            {
                if (_SubscriptionThread == null)
                {
                    _Stopping = false;
                    _SubscriptionThread = new Thread(new System.Threading.ThreadStart(SounderSubscriptionHandler));
                    _SubscriptionThread.Name = "SounderSubscription";
                    
                    _SubscriptionThread.IsBackground = true;
                    _SubscriptionThread.Start();
                    Torrimex.Navsuite.Logging.TraceLogFilter.Default.WriteLine(TraceLevel.Verbose, "Sounder Subscription Thread Started");
                }
            }
        }

        void StopSounderThread()
        {
            lock (this)
            {
                if (_SubscriptionThread != null)
                {
                    // _Stopping is set before the thread is ended, so the loop also exits at its
                    // next check.
                    _Stopping = true;
                    ThreadKiller.Kill(ref _SubscriptionThread);
                }
            }
        }

        #endregion thread operations

        /// <summary>
        /// Processes all of the socket conversations with clients. 
        /// </summary>
        void SounderSubscriptionHandler()
        {
            try
            {
                //Log The thread identifier for diagnosis
                ThreadMonitor.LogThreadID(Thread.CurrentThread);

                while (!_Stopping)
                {
                    //fudge of time we have to wait for the socket, lock contention. But we have 
                    //to slow up this threads processing anyway so may as well use the slow down for the lock
                    Thread.Sleep(new TimeSpan(15000));

                    PingClientSubscription[] subs = null;

                    //lets limit the amount of time it takes us to clone the collection's values so we can process
                    lock (_Subscriptions)
                    {
                        // Copy the values so that we don't keep anything locked while we Send/Receive
                        // and to allow us to add and remove new subscriptions from the calling threads.
                        subs = new PingClientSubscription[_Subscriptions.Count];
                        // Array covariance lets the values go into a PingClientSubscription[]. Any
                        // other ISounderPingSubscription in the dictionary would throw
                        // ArrayTypeMismatchException here.
                        _Subscriptions.Values.CopyTo(subs, 0);
                    }

                    // iterate through all the existing subscriptions
                    foreach (PingClientSubscription sub in subs)
                    {
                        // send the message to the sounder when the subscription needs updating
                        // or the initial send has not been done yet.
                        if (SubscriptionUpdateRequired(sub) || InitialisingSubscription(sub))
                        {
                            sub.Send();
                            // Cleared whether or not the send succeeded.
                            sub.UpdateRequired = false;
                        }

                        // Wait up to the socket timeout for anything waiting to be processed
                        sub.Listen();

                        // We need to also test when the socket has failed somehow
                        // like when the user has unplugged the Devices.
                        if (NoDataComingIn(sub))
                        {
                            sub.CurrentState = SubscriptionState.Error;
                        }
                    }
                }
            }
            catch (ThreadInterruptedException)
            {
                // Ignore this as we are quitting
            }
            catch (ThreadAbortException)
            {
                // Ignore this one as well
            }
            catch (Exception exc)
            {
                Torrimex.Toolkit.ExceptionManagement.ExceptionManager.Publish(exc);
                // One subscription's failure must not end the loop for all of them: unless the
                // service is stopping, a new thread takes over.
                lock (this)
                {
                    if (_SubscriptionThread == Thread.CurrentThread)
                    {
                        _SubscriptionThread = null;
                        StartSounderThread();
                    }
                }
            }
        }

        /// <summary>
        /// Tests to see when we need to resubscribe because the 
        /// subscription to the sounder has expired.
        /// </summary>
        /// <param name="sub">The subscription to test</param>
        /// <returns>Takes into account both 
        /// update required and the expiretime</returns>
        bool SubscriptionUpdateRequired(PingClientSubscription sub)
        {
            // do we need to actually communicate with the sounder
            // yes check to see we want to update the subscription 
            // or the subscription expiry time has passed.
            if (sub.InitialSendDone)
            {
                // check to see if our subscription has expired there for we need to update.
                // updating will also reset our subscription expiry timout
                if (sub.SubscriptionExpiryTime <= DateTime.Now.Ticks)
                {
                    // The expiry is pushed forward before returning true, so an expired
                    // subscription is resent once per refresh period, not on every pass. The
                    // expiry starts at 0, so the first pass after the initial send resends unless
                    // a reply has already set it.
                    sub.ResetSubcriptionTimeOut(sub.SubscriptionRefreshTime);
                    return true;
                }
                else if (sub.UpdateRequired || sub.CurrentState == SubscriptionState.NotSubscribed)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Tests whether the initial send to the sounder still has to be done.
        /// </summary>
        /// <param name="sub">Subscription to test</param>
        /// <returns>true while the initial send has not been done</returns>
        private bool InitialisingSubscription(PingClientSubscription sub)
        {
            if (!sub.InitialSendDone)
            {
                return true;
            }

            return false;
        }


        private bool NoDataComingIn(PingClientSubscription sub)
        {
            // Test to see if we have had any communications lately, if we haven't had
            // any communications with the sounder for last time ping time is
            // equal to how long to subscribe for then we are hecking out for some reason
            if (sub.LastPingTime < (DateTime.Now.Ticks - (TimeSpan.TicksPerSecond * sub.SubscriptionRefreshTime)))
            {
                return true;
            }
            return false;
        }

        #region Subscription tracking
        //add subscription
        public void AddSubscription(ISounderPingSubscription client)
        {
            // The socket handle is the key, so the socket must exist. A subscription with the same
            // handle replaces the earlier one.
            int subKey = client.SounderSocket.Handle.ToInt32();

            lock (this)
            {
                // Created lazily under lock(this), so concurrent first calls share one dictionary.
                if (_Subscriptions == null)
                {
                    _Subscriptions = new Dictionary<int, ISounderPingSubscription>();
                }
            }

            lock (_Subscriptions)
            {
                _Subscriptions[subKey] = client;
            }
            StartSounderThread();
        }


        public void RemoveSubscription(ISounderPingSubscription client)
        {
            // Reads the handle, so call this before the subscription's socket is shut down.
            RemoveSubscription(client.SounderSocket.Handle.ToInt32());
        }

        void RemoveSubscription(int key)
        {
            if (_Subscriptions != null)
            {
                lock (_Subscriptions)
                {
                    if (_Subscriptions.ContainsKey(key))
                    {
                        _Subscriptions.Remove(key);
                    }
                }
            }
        }

        private void DisposeAllSubscriptions()
        {
            if (_Subscriptions != null)
            {
                lock (_Subscriptions)
                {
                    PingClientSubscription[] subs;

                    // Monitor locks are reentrant, so this inner lock and the one in
                    // RemoveSubscription succeed on the thread already holding it.
                    lock (_Subscriptions)
                    {
                        // Copy the values so that we don't keep anything locked while we Send/Receive
                        // and to allow us to add and remove new subscriptions from the calling threads.
                        subs = new PingClientSubscription[_Subscriptions.Count];
                        _Subscriptions.Values.CopyTo(subs, 0);
                    }
                    
                    foreach (PingClientSubscription sub in subs)
                    {
                        // Order matters: Unsubscribe needs the socket, removal reads its handle,
                        // and Dispose clears it.
                        sub.SendUnSubscribe();
                        RemoveSubscription(sub);
                        sub.Dispose();
                    }
                }
            }
        }
        #endregion Subscription tracking
        
        private readonly object _StopLock = new object();
        
        public void Stop()
        {
            // Serialises concurrent Stop calls. The thread is told to stop before the
            // subscriptions are disposed.
            lock (_StopLock)
            {
                StopSounderThread();
                DisposeAllSubscriptions();
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            // A second Dispose does nothing.
            if (!_Disposed)
            {
                _Disposed = true;
                Dispose(true);
                GC.SuppressFinalize(this);
            }
        }

        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.Stop();
            }
        }
        #endregion
    }
}
