using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace com.tornerio
{
    public class IPUtils
    {
        /// <summary>
        /// The first IPv4 address of hostName, or null when it has none.
        /// </summary>
        public static IPAddress GetIPAddress(string hostName)
        {
            return Dns.GetHostAddresses(hostName).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
        }
    }
}
