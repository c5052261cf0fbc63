// Stand-in for the outside library ZalrevelUserControlsPublic.SimulatorDiscovery, which can't be
// had. Network and BLE discovery are replaced by the stand-in data file (standin-data.txt beside
// the program, or the file that DCM_STANDIN_DATA names), and the devices themselves are not
// rebuilt: each listed device is a plain stand-in, reached through its addresses, that answers a
// status request and a move request.

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace ZalrevelUserControlsPublic.SimulatorDiscovery
{
    /// <summary>A simulator found on the network or over BLE.</summary>
    public class Simulator
    {
        public string MDNSFullName { get; set; }
        public string IP { get; set; }
        /// <summary>All of the device's addresses, comma-separated.</summary>
        public string IPList { get; set; }
        public bool IsVirtual { get; set; }
        public BLEDevice BLE_Device { get; set; }
    }

    /// <summary>A client PC found on the network.</summary>
    public class LLEAPClient
    {
        public string MDNSFullName { get; set; }
        public string IP { get; set; }
        /// <summary>All of the PC's addresses, comma-separated.</summary>
        public string IPList { get; set; }
    }

    /// <summary>The BLE side of a simulator.</summary>
    public class BLEDevice
    {
        public bool HasWifiControl { get; set; }
    }

    /// <summary>
    /// The stand-in data file: one Wi-Fi network or device a line, fields split by '|', '#' starts
    /// a comment. See the file shipped in stubs/ for the fields.
    /// </summary>
    public static class StandInData
    {
        public const string PathVariable = "DCM_STANDIN_DATA";

        public static string FilePath => Environment.GetEnvironmentVariable(PathVariable)
            ?? Path.Combine(AppContext.BaseDirectory, "standin-data.txt");

        public static List<string[]> ReadLines()
        {
            return File.ReadAllLines(FilePath)
                .Select(line => line.Split('#')[0])
                .Where(line => line.Trim() != "")
                .Select(line => line.Split('|').Select(field => field.Trim()).ToArray())
                .ToList();
        }

        /// <summary>The networks of the file: each name, and whether it needs a username.</summary>
        public static List<(string Name, bool RequiresUsername)> ReadNetworks()
        {
            return ReadLines().Where(fields => fields[0] == "network")
                .Select(fields => (fields[1], fields[2] == "username"))
                .ToList();
        }
    }

    /// <summary>What a device answers to a status request.</summary>
    public class StandInDeviceStatus
    {
        /// <summary>The network the device is on; empty when it is on none.</summary>
        public string NetworkName { get; set; }
        public bool InUse { get; set; }
    }

    /// <summary>
    /// A plain stand-in for one device of the data file. A device keeps the network it has moved
    /// to for as long as its line stays in the file.
    /// </summary>
    public class StandInDevice
    {
        private static readonly TimeSpan JoinTime = TimeSpan.FromSeconds(1);
        private static readonly Dictionary<string, StandInDevice> _devices = new Dictionary<string, StandInDevice>();

        private readonly object _stateLock = new object();
        private string[] _addresses;
        private string _networkName;
        private bool _inUse;

        /// <summary>
        /// Brings the devices in line with the file's device lines: a new line adds a device on the
        /// network that it names, a known device takes the line's addresses, a dropped line drops it.
        /// </summary>
        internal static void Refresh(List<string[]> deviceLines)
        {
            lock (_devices)
            {
                var names = deviceLines.Select(fields => fields[1]).ToList();
                foreach (var name in _devices.Keys.Except(names).ToList())
                    _devices.Remove(name);
                foreach (var fields in deviceLines)
                {
                    if (!_devices.TryGetValue(fields[1], out var device))
                    {
                        device = new StandInDevice { _networkName = fields[3], _inUse = fields[5] == "in-use" };
                        _devices[fields[1]] = device;
                    }
                    device._addresses = Addresses(fields[2]);
                }
            }
        }

        internal static string[] Addresses(string list)
        {
            return list.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }

        /// <summary>The device that has this address, or null when none has.</summary>
        public static StandInDevice At(string address)
        {
            lock (_devices)
                return _devices.Values.FirstOrDefault(device => device._addresses.Contains(address));
        }

        public StandInDeviceStatus RequestStatus()
        {
            lock (_stateLock)
                return new StandInDeviceStatus { NetworkName = _networkName, InUse = _inUse };
        }

        /// <summary>
        /// Leaves the current network, then joins ssid after a moment (an empty ssid: stays on none).
        /// Returns false, on no network, for a network that needs a username when none is given.
        /// </summary>
        public bool RequestMove(string ssid, string username, string password)
        {
            lock (_stateLock)
                _networkName = "";
            if (ssid == "")
                return true;
            Thread.Sleep(JoinTime);
            if (string.IsNullOrEmpty(username) && StandInData.ReadNetworks().Any(network => network.Name == ssid && network.RequiresUsername))
                return false;
            lock (_stateLock)
                _networkName = ssid;
            return true;
        }
    }

    /// <summary>
    /// Finds the devices of the data file, reading it every two seconds while running. Each round
    /// makes new records, one a listed device, and raises SimulatorsChanged.
    /// </summary>
    public class SimulatorDiscoveryManager
    {
        private const int RoundMilliseconds = 2000;

        private readonly object _timerLock = new object();
        private readonly bool _virtualOnly;
        private Timer _timer;

        public SimulatorDiscoveryManager(bool virtualOnly)
        {
            _virtualOnly = virtualOnly;
        }

        public event Action SimulatorsChanged;

        public List<Simulator> Simulators { get; private set; } = new List<Simulator>();
        public List<LLEAPClient> LLEAPClients { get; private set; } = new List<LLEAPClient>();

        public bool IsRunning => _timer != null;

        public void Start()
        {
            lock (_timerLock)
                _timer ??= new Timer(_ => Round(), null, 0, RoundMilliseconds);
        }

        public void Stop()
        {
            lock (_timerLock)
            {
                _timer?.Dispose();
                _timer = null;
            }
        }

        private void Round()
        {
            List<string[]> deviceLines;
            try
            {
                deviceLines = StandInData.ReadLines().Where(fields => fields[0] != "network").ToList();
            }
            catch (IOException e)
            {
                Tools.Log.Error(e, "Could not read the stand-in data file " + StandInData.FilePath);
                return;
            }
            StandInDevice.Refresh(deviceLines);
            var simulators = new List<Simulator>();
            var clients = new List<LLEAPClient>();
            foreach (var fields in deviceLines)
            {
                var addresses = StandInDevice.Addresses(fields[2]);
                if (fields[0] == "client")
                    clients.Add(new LLEAPClient { MDNSFullName = fields[1], IP = addresses.FirstOrDefault(), IPList = string.Join(",", addresses) });
                else if (!_virtualOnly || fields[0] == "virtual")
                    simulators.Add(new Simulator
                    {
                        MDNSFullName = fields[1],
                        IP = addresses.FirstOrDefault(),
                        IPList = string.Join(",", addresses),
                        IsVirtual = fields[0] == "virtual",
                        BLE_Device = fields[4] == "none" ? null : new BLEDevice { HasWifiControl = fields[4] == "ble-wifi" }
                    });
            }
            Simulators = simulators;
            LLEAPClients = clients;
            if (IsRunning)
                SimulatorsChanged?.Invoke();
        }
    }
}
