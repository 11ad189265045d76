/*
 * A single shared instance answers whether any network connection is up by asking
 * NetworkInterface.GetIsNetworkAvailable on every read; nothing is cached, so each call gives the
 * current state.
 */
using System;
using System.Net.NetworkInformation;

namespace Torrimex.Navsuite.Common
{
    /// <summary>Tells whether this machine has a network connection.</summary>
    public class NetworkAvailabilityHandler
    {
        static readonly NetworkAvailabilityHandler _Instance = new NetworkAvailabilityHandler();

        NetworkAvailabilityHandler()
        {
        }

        public static NetworkAvailabilityHandler Instance
        {
            get { return _Instance; }
        }

        public bool IsNetworkAvailable
        {
            get { return NetworkInterface.GetIsNetworkAvailable(); }
        }
    }
}
