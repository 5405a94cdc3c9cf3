/*
 * Event data that carries one client's name, set once at construction and read-only after.
 */
using System;

namespace Plugin.Cryo.AutoTemBridge.Service
{   
    public class ClientEventArgs : EventArgs
    {
        public ClientEventArgs(string clientName)
        {
            ClientName = clientName;
        }

        public string ClientName { get; }
    }
}
