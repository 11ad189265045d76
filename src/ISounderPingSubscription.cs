/*
 * Contract for a subscription to sounder ping data: callers set the request parameters (offset,
 * range, samples, frequency), push received datagrams through ProcessRxMessage, and learn of
 * decoded pings and state changes through two events.
 */
using System;
using System.Net.Sockets;
using System.IO;
using Torrimex.Navsuite.SounderCommon;

namespace Torrimex.Navsuite.SounderSubscription
{
    public interface ISounderPingSubscription
    {
        string Name
        {
            get;
            set;
        }
        int ID
        {
            get;
            set;
        }
        bool IsSubscriptionActive { get; }
        int Offset { get; set; }
        int Range { get; set; }
        int Samples { get; set; }
        SounderPingFrequencys Frequency { get; set; }
        SubscriptionState CurrentState { get; }
        Socket SounderSocket { get; }

        void UpdateSubscription();
        void ShutDown();
        void ProcessRxMessage(MemoryStream message);

        event PingDataEvent OnPingDataEvent;
        event SubscriptionStateChangeEvent CurrentStateChanged;
    }

    /// <summary>
    /// Handler signature for decoded ping data, where the sender is the subscription that raised
    /// it.
    /// </summary>
    public delegate void PingDataEvent(object sender, SounderPingEventArgs args);
    public delegate void SubscriptionStateChangeEvent(object sender, SubscriptionStateChangeEventArgs args);
}
