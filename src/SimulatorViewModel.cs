using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using ZalrevelUserControlsPublic.SimulatorDiscovery;

namespace DeviceConnectionManagement
{
    /// <summary>
    /// One device of the detected or connected list: a simulator or a client PC, with the state of
    /// its status checks and moves.
    /// </summary>
    public class SimulatorViewModel : NotifyPropertyChangedBase
    {
        // Status checks are at least this far apart, and further apart while the device is in use.
        private static readonly TimeSpan StatusCheckInterval = TimeSpan.FromSeconds(3);
        private static readonly TimeSpan InUseStatusCheckInterval = TimeSpan.FromSeconds(30);
        private const int PingTimeoutMilliseconds = 1000;
        private const string InUseStatus = "In use";

        private static List<Simulator> _bonjourClients = new List<Simulator>();
        private static List<LLEAPClient> _lleapClients = new List<LLEAPClient>();

        private BLEDevice _bleDevice;
        private bool _isSelected;
        private bool _isHidden;
        private bool _isFailed;
        private bool _isMoving;
        private bool _isContacting;
        // When the device was last asked for its status; for an answer, when it answered.
        private DateTime _lastStatusCheck = DateTime.MinValue;
        private bool _toolInUse;

        public SimulatorViewModel(Simulator simulator, LLEAPClient lleapClient, BLEDevice bleDevice = null)
        {
            Simulator = simulator;
            LLEAPClient = lleapClient;
            _bleDevice = bleDevice;
        }

        /// <summary>
        /// A copy of the other's device; with copyStatus, also of its status answer and credentials.
        /// </summary>
        public SimulatorViewModel(SimulatorViewModel other, bool copyStatus) : this(other.Simulator, other.LLEAPClient, other._bleDevice)
        {
            LastDiscovery = other.LastDiscovery;
            if (copyStatus)
            {
                TakeStatus(other);
                EnterpriseUsername = other.EnterpriseUsername;
                EnterprisePassword = other.EnterprisePassword;
            }
        }

        public static void SetBonjourClients(IEnumerable<Simulator> simulators)
        {
            _bonjourClients = simulators.ToList();
        }

        public static void SetLLEAPClients(IEnumerable<LLEAPClient> clients)
        {
            _lleapClients = clients.ToList();
        }

        public Simulator Simulator { get; private set; }
        public LLEAPClient LLEAPClient { get; private set; }
        public BLEDevice BLEDevice => _bleDevice ?? Simulator?.BLE_Device;

        /// <summary>The mDNS name up to its first dot.</summary>
        public string Name => (Simulator?.MDNSFullName ?? LLEAPClient?.MDNSFullName ?? "").Split('.')[0];

        public object StatusLock { get; } = new object();
        public DateTime LastDiscovery { get; set; }
        public bool IsDirty { get; set; }
        public bool InUse { get; private set; }
        /// <summary>Why the device can't be moved now; null when it can.</summary>
        public string UnmovableStatus { get; private set; }
        public string EnterpriseUsername { get; private set; }
        public string EnterprisePassword { get; private set; }

        public bool CanSelect => !IsMoving && !IsContacting && UnmovableStatus == null;

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                _isSelected = value;
                NotifyPropertyChanged(() => IsSelected);
            }
        }

        public bool IsHidden
        {
            get => _isHidden;
            set
            {
                _isHidden = value;
                NotifyPropertyChanged(() => IsHidden);
            }
        }

        public bool IsFailed
        {
            get => _isFailed;
            set
            {
                _isFailed = value;
                NotifyPropertyChanged(() => IsFailed);
            }
        }

        public bool IsMoving
        {
            get => _isMoving;
            private set
            {
                lock (StatusLock)
                    _isMoving = value;
                NotifyPropertyChanged(() => IsMoving);
                NotifyPropertyChanged(() => CanSelect);
            }
        }

        public bool IsContacting
        {
            get => _isContacting;
            private set
            {
                lock (StatusLock)
                    _isContacting = value;
                NotifyPropertyChanged(() => IsContacting);
                NotifyPropertyChanged(() => CanSelect);
            }
        }

        /// <summary>The same device, whichever records each holds.</summary>
        public bool EqualEnough(SimulatorViewModel other)
        {
            return ReferenceEquals(this, other)
                || (other != null && Name != "" && string.Equals(Name, other.Name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Takes the other's records and last discovery, and its status answer when that is newer;
        /// never its selection, dirty, moving or failed state.
        /// </summary>
        public void Update(SimulatorViewModel other)
        {
            Simulator = other.Simulator;
            LLEAPClient = other.LLEAPClient;
            _bleDevice = other._bleDevice;
            LastDiscovery = other.LastDiscovery;
            if (other._lastStatusCheck > _lastStatusCheck)
                TakeStatus(other);
            NotifyPropertyChanged(() => Name);
            NotifyPropertyChanged(() => CanSelect);
        }

        public bool IsToSoonForStatusCheck()
        {
            return DateTime.Now - _lastStatusCheck < (_toolInUse ? InUseStatusCheckInterval : StatusCheckInterval);
        }

        public void ClearToolInUse()
        {
            _toolInUse = false;
        }

        /// <summary>
        /// Asks the device for its status off the caller's thread, then calls back with a new view
        /// model holding the answer: failed when the device did not answer or is not on networkName.
        /// </summary>
        public void ContactForStatus(string networkName, bool requiresUsername, Action<SimulatorViewModel> callback)
        {
            _lastStatusCheck = DateTime.Now;
            IsContacting = true;
            Task.Run(() =>
            {
                var status = FindDevice()?.RequestStatus();
                var answer = new SimulatorViewModel(this, false)
                {
                    InUse = status?.InUse == true,
                    UnmovableStatus = status?.InUse == true ? InUseStatus : null,
                    IsFailed = status == null || status.NetworkName != networkName,
                    _toolInUse = status?.InUse == true,
                    _lastStatusCheck = DateTime.Now
                };
                IsContacting = false;
                callback(answer);
            });
        }

        /// <summary>The first of the device's current addresses that answers a ping; null when none does.</summary>
        public string PingToFindBestIP()
        {
            using (var ping = new Ping())
            {
                foreach (var address in CurrentAddresses())
                {
                    try
                    {
                        if (ping.Send(address, PingTimeoutMilliseconds).Status == IPStatus.Success)
                            return address;
                    }
                    catch (PingException)
                    {
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Asks the device off the caller's thread to join ssid with these credentials, or to leave
        /// its network when ssid is empty; sets IsFailed when it refuses or does not answer.
        /// </summary>
        public void StartMove(string ssid, string user, string pass, Action<SimulatorViewModel> callback)
        {
            EnterpriseUsername = user;
            EnterprisePassword = pass;
            IsMoving = true;
            Task.Run(() =>
            {
                var device = FindDevice();
                IsFailed = device == null || !device.RequestMove(ssid, user, pass);
                IsMoving = false;
                callback(this);
            });
        }

        public override string ToString()
        {
            return Name + " [" + (Simulator?.IPList ?? LLEAPClient?.IPList) + "]"
                + (IsSelected ? " selected" : "") + (IsDirty ? " dirty" : "") + (IsMoving ? " moving" : "")
                + (IsContacting ? " contacting" : "") + (IsFailed ? " failed" : "") + (InUse ? " in use" : "");
        }

        private void TakeStatus(SimulatorViewModel other)
        {
            InUse = other.InUse;
            UnmovableStatus = other.UnmovableStatus;
            _toolInUse = other._toolInUse;
            _lastStatusCheck = other._lastStatusCheck;
        }

        // The addresses of the latest discovery records of this device, else of its own records.
        private List<string> CurrentAddresses()
        {
            var simulator = Simulator == null ? null : _bonjourClients.FirstOrDefault(s => s.MDNSFullName == Simulator.MDNSFullName) ?? Simulator;
            var client = LLEAPClient == null ? null : _lleapClients.FirstOrDefault(c => c.MDNSFullName == LLEAPClient.MDNSFullName) ?? LLEAPClient;
            var addresses = new List<string>();
            foreach (var list in new[] { simulator?.IP, simulator?.IPList, client?.IP, client?.IPList })
                if (list != null)
                    foreach (var address in list.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                        if (!addresses.Contains(address))
                            addresses.Add(address);
            return addresses;
        }

        private StandInDevice FindDevice()
        {
            return CurrentAddresses().Select(StandInDevice.At).FirstOrDefault(device => device != null);
        }
    }
}
