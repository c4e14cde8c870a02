// Stand-in for Allabex.WCF.Common, the shared types of the report service's clients, which
// cannot be had here. ClientInfo and the event args cross the WCF channel, so they serialize.
using System;

namespace Allabex.WCF.Common
{
    [Serializable]
    public class ClientInfo
    {
        public string MachineName;
        public string UserName;
    }

    public static class ServiceUtils
    {
        public static ClientInfo GetClientInfo()
        {
            return new ClientInfo { MachineName = Environment.MachineName, UserName = Environment.UserName };
        }
    }

    public enum ConnectionAction
    {
        Connected,
        Disconnected
    }

    [Serializable]
    public class ConnectionEventArgs : EventArgs
    {
        public ConnectionAction Action { get; set; }
    }

    public delegate void ConnectionEventHandler(object sender, ConnectionEventArgs args);

    public class ConnectionException : Exception
    {
        public ConnectionException(string message, Exception innerException) : base(message, innerException) { }
    }
}
