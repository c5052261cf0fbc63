// Stand-in for the outside library NetDataLib, which can't be had: the warning manager, the log,
// this PC's host name and the address check that the program calls.

using System;
using System.Net;
using System.Net.Sockets;

namespace NetDataLib
{
    public class ClientWarningManager
    {
        private static readonly ClientWarningManager _manager = new ClientWarningManager();

        private bool _showWarnings;

        public static ClientWarningManager get()
        {
            return _manager;
        }

        public void initialize(bool showWarnings)
        {
            _showWarnings = showWarnings;
        }
    }

    public static class Log
    {
        public static void Info(string message)
        {
            ZalrevelUserControlsPublic.Tools.Log.Info(message);
        }
    }

    public static class HostNameInfo
    {
        /// <summary>The name this PC announces itself under: its host name.</summary>
        public static string GetBonjourAndAliveDataName()
        {
            return Dns.GetHostName();
        }
    }

    public static class NetworkTools
    {
        /// <summary>True for IPv4 169.254.0.0/16 and IPv6 fe80::/10.</summary>
        public static bool IsLinkLocal(string address)
        {
            if (!IPAddress.TryParse(address, out var ip))
                return false;
            if (ip.AddressFamily == AddressFamily.InterNetworkV6)
                return ip.IsIPv6LinkLocal;
            var bytes = ip.GetAddressBytes();
            return bytes[0] == 169 && bytes[1] == 254;
        }
    }
}
