/*
 * Holds and checks the settings for reaching a service over net.tcp: server, port, time-out,
 * binding and page path. Every constructor assigns through the property setters, so the same
 * checks run at construction, and a bad argument throws ArgumentException. AddressAsString builds
 * the endpoint address from these values on each read.
 */
using System;

namespace Allabex.WCF.RepmakerService.Client
{
    public class ConnectionParams
    {
        private string m_Server;
        private int m_Port;
        private int m_TimeOut;

        public static readonly String DEFAULT_SERVER = "localhost";
        public static readonly int DEFAULT_PORT = 12347;
        public static readonly int DEFAULT_TIMEOUT = 60;

        public ConnectionParams()
        {
            Server = DEFAULT_SERVER;
            Port = DEFAULT_PORT;
            TimeOut = DEFAULT_TIMEOUT;
        }

        public ConnectionParams(String server, int port)
        {
            Server = server;
            Port = port;
            TimeOut = DEFAULT_TIMEOUT;
        }

        public ConnectionParams(String server, int port, int timeOut)
        {
            Server = server;
            Port = port;
            TimeOut = timeOut;
        }

        public String Server
        {
            get { return m_Server; }
            set
            {
                if (String.IsNullOrEmpty(value))
                {
                    throw new ArgumentException("Недопустимое значение", "Server");
                }
                m_Server = value;
            }
        }

        public int Port
        {
            get { return m_Port; }
            set
            {
                // Accepts 1025 through 65535, so 1024 throws and 1025 passes.
                if ((value <= 1024) || (value > 65535))
                {
                    throw new ArgumentException("Диапазон допустимых значений от 1025 до 65535", "Port");
                }
                m_Port = value;
            }
        }

        public int TimeOut
        {
            get{return m_TimeOut;}
            set{
                // Zero is allowed; only negative values throw.
                if (value < 0)
                {
                    throw new ArgumentException("Недопустимое значение", "TimeOut");
                }
                m_TimeOut = value;
            }
        }

        /// <summary>
        /// No constructor sets this, so it stays null until assigned.
        /// </summary>
        public System.ServiceModel.Channels.Binding Binding { get; set; }

        public String VirtualPage { get; set; }

        public String AddressAsString
        {
            get { return String.Format("net.tcp://{0}:{1}/{2}", Server, Port, VirtualPage); }
        }
    }
}
