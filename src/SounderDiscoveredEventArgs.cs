/*
 * Carries no data; raising SounderDiscovered is itself the signal that a ping succeeded.
 */
using System;

namespace Torrimex.Navsuite.SounderSubscription
{
    public class SounderDiscoveredEventArgs : EventArgs
    {
        public SounderDiscoveredEventArgs()
            : base()
        {
        }
    }
}
