/*
 * Event data naming the one SubscriptionState a subscription has just entered; the value is set at
 * construction and cannot change.
 */
using System;

namespace Torrimex.Navsuite.SounderSubscription
{
    public class SubscriptionStateChangeEventArgs : EventArgs
    {
        private readonly SubscriptionState _State;

        /// <param name="state">The state the subscription has changed to</param>
        public SubscriptionStateChangeEventArgs(SubscriptionState state)
            : base()
        {
            _State = state;
        }

        public SubscriptionState State
        {
            get { return _State; }
        }
    }
}
