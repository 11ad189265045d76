/*
 * Keeps one shared set of the application's open sockets behind a lock, so sockets can be added
 * and dropped from several threads. Registering a socket twice keeps one entry, and dropping one
 * that was never added does nothing.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace Torrimex.Navsuite.Common
{
    /// <summary>Keeps the set of sockets the application has open.</summary>
    public class SocketManager
    {
        static readonly SocketManager _Instance = new SocketManager();

        readonly HashSet<Socket> _Sockets = new HashSet<Socket>();

        SocketManager()
        {
        }

        public static SocketManager Instance
        {
            get { return _Instance; }
        }

        public void RegisterSocket(Socket socket)
        {
            lock (_Sockets)
            {
                _Sockets.Add(socket);
            }
        }

        public void UnregisterSocket(Socket socket)
        {
            lock (_Sockets)
            {
                _Sockets.Remove(socket);
            }
        }
    }
}
