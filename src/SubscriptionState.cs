using System;

namespace Torrimex.Navsuite.SounderSubscription
{
    /// <summary>The states a ping-data subscription to the sounder passes through.</summary>
    public enum SubscriptionState
    {
        NotSubscribed,
        SearchingForSounder,
        UpdatingSubscription,
        ReceivingPingData,
        InvalidRxBuffer,
        Error
    }
}
