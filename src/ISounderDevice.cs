/*
 * Sounder device contract that exposes its service, creates ping subscriptions, and signals fatal
 * socket errors and service state changes.
 */
using System;
using Torrimex.Navsuite.Services;

namespace Torrimex.Navsuite.SounderSubscription
{
    public interface ISounderDevice
    {
        ISounderService SounderDeviceService { get; }
        ISounderPingSubscription CreateSubscription();
        event EventHandler FatalSocketException;
        event EventHandler ServiceStateChanged;
    }
}
