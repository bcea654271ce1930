// Stand-in for the payment-terminal SDK: process-wide settings, destinations and discovery, answered
// by the stand-in terminals in StandInTerminals.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;

namespace PayExplorerConnect
{
    public sealed class WhiteDeviceInfo
    {
        public WhiteDeviceInfo(string sn)
        {
            this.sn = sn;
        }

        public string sn { get; private set; }
    }

    public sealed class DiscoveredTerminalInfo
    {
        public TerminalCommunicationType CommunicationType { get; internal set; }
        public string Sn { get; internal set; }
        public string Address { get; internal set; }
        public string SerialPort { get; internal set; }
        public string Model { get; internal set; }
    }

    public sealed class TerminalServiceInfo
    {
        public string ServiceId { get; internal set; }
        public string ServiceTypeCode { get; internal set; }
        public string ServiceTypeName { get; internal set; }
        public string ServiceName { get; internal set; }
        public string Sn { get; internal set; }
    }

    /// <summary>
    /// Where exchanges go. The route's connection method (null: any the terminal has) and the
    /// terminals it names are checked at every exchange, not when the destination is applied.
    /// </summary>
    public sealed class Destination
    {
        internal Destination(string description, ConnectionMethod? method, Func<StandInTerminal, bool> matches)
        {
            Description = description;
            Method = method;
            Matches = matches;
        }

        internal string Description { get; private set; }

        internal ConnectionMethod? Method { get; private set; }

        internal Func<StandInTerminal, bool> Matches { get; private set; }

        internal string LanIp { get; set; }

        internal string LanPort { get; set; }
    }

    public static class Destinations
    {
        public static Destination Terminal(string sn)
        {
            return new Destination("Terminal SN " + sn, null, terminal => SameText(terminal.Sn, sn));
        }

        public static Destination ServiceDestination(string serviceId)
        {
            return new Destination("Service " + serviceId, null, terminal => terminal.Offers(serviceId));
        }

        public static Destination ServiceDestination(string serviceId, string sn)
        {
            return new Destination("Service " + serviceId + " on SN " + sn, null, terminal => terminal.Offers(serviceId) && SameText(terminal.Sn, sn));
        }

        public static Destination TerminalOnLan(string ip, string port)
        {
            string address = ip + ":" + port;
            return new Destination("LAN " + address, ConnectionMethod.LAN, terminal => terminal.Address == address) { LanIp = ip, LanPort = port };
        }

        public static Destination TerminalOnUsb()
        {
            return new Destination("USB (automatic)", ConnectionMethod.USB, terminal => terminal.CommunicationType == TerminalCommunicationType.Serial);
        }

        public static Destination TerminalOnUsb(string com)
        {
            return new Destination("USB " + com, ConnectionMethod.USB, terminal => SameText(terminal.SerialPort, com));
        }

        public static Destination TerminalOnUart(string com)
        {
            return new Destination("UART " + com, ConnectionMethod.UART, terminal => SameText(terminal.SerialPort, com));
        }

        internal static bool SameText(string left, string right)
        {
            return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }
    }

    public static class RetailerSettingManager
    {
        private static Timer _discovery;

        public static bool EnableConnectMethod(ConnectionMethod[] methods)
        {
            if (methods == null || methods.Length == 0)
            {
                return false;
            }

            lock (StandInTerminals.Sync)
            {
                StandInTerminals.EnabledMethods = new HashSet<ConnectionMethod>(methods);
            }

            return true;
        }

        public static bool Destination(Destination destination)
        {
            int port;
            IPAddress ip;
            if (destination == null ||
                (destination.Method == ConnectionMethod.LAN &&
                 (!IPAddress.TryParse(destination.LanIp, out ip) || !int.TryParse(destination.LanPort, out port) || port < 1 || port > 65535)))
            {
                return false;
            }

            lock (StandInTerminals.Sync)
            {
                StandInTerminals.Destination = destination;
            }

            return true;
        }

        public static bool ChooseRememberStrategy(RememberStrategy strategy)
        {
            if (!Enum.IsDefined(typeof(RememberStrategy), strategy))
            {
                return false;
            }

            lock (StandInTerminals.Sync)
            {
                StandInTerminals.Strategy = strategy;
            }

            return true;
        }

        public static bool ClearRememberOptions(ServiceTypes serviceTypes)
        {
            lock (StandInTerminals.Sync)
            {
                StandInTerminals.Remembered = null;
            }

            return true;
        }

        /// <summary>
        /// Reports the terminals whose connection method is enabled at once, then every 2 s.
        /// </summary>
        public static bool StartDiscoverServices(Action<IReadOnlyList<DiscoveredTerminalInfo>> onDiscovered)
        {
            lock (StandInTerminals.Sync)
            {
                if (_discovery != null)
                {
                    return false;
                }

                _discovery = new Timer(delegate { onDiscovered(StandInTerminals.Discover()); }, null, 0, 2000);
            }

            return true;
        }

        public static bool StopDiscoverServices()
        {
            lock (StandInTerminals.Sync)
            {
                if (_discovery == null)
                {
                    return false;
                }

                _discovery.Dispose();
                _discovery = null;
            }

            return true;
        }

        public static bool ShowAllService(Action<IReadOnlyList<TerminalServiceInfo>> onServices)
        {
            List<TerminalServiceInfo> services;
            lock (StandInTerminals.Sync)
            {
                services = StandInTerminals.All
                    .Where(terminal => StandInTerminals.DiscoveredSns.Contains(terminal.Sn))
                    .SelectMany(terminal => terminal.Services())
                    .ToList();
            }

            ThreadPool.QueueUserWorkItem(delegate { onServices(services); });
            return true;
        }

        public static bool GetDeviceAccessList(Action<IReadOnlyList<WhiteDeviceInfo>> onDevices)
        {
            List<WhiteDeviceInfo> devices;
            lock (StandInTerminals.Sync)
            {
                devices = StandInTerminals.AccessList.Select(sn => new WhiteDeviceInfo(sn)).ToList();
            }

            ThreadPool.QueueUserWorkItem(delegate { onDevices(devices); });
            return true;
        }

        public static bool AddDeviceAccessList(List<WhiteDeviceInfo> devices)
        {
            if (devices.Any(device => string.IsNullOrWhiteSpace(device.sn)))
            {
                return false;
            }

            lock (StandInTerminals.Sync)
            {
                foreach (WhiteDeviceInfo device in devices)
                {
                    // The list's comparer ignores case, so an SN already on it is not added twice.
                    StandInTerminals.AccessList.Add(device.sn.Trim());
                }
            }

            return true;
        }

        public static bool RemoveDeviceAccessList(List<WhiteDeviceInfo> devices)
        {
            bool removed = false;
            lock (StandInTerminals.Sync)
            {
                foreach (WhiteDeviceInfo device in devices)
                {
                    removed |= StandInTerminals.AccessList.Remove(device.sn);
                }
            }

            return removed;
        }
    }
}
