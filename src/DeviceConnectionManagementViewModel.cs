/*
 * Keeps two observable lists of devices, those found by network and BLE discovery and those
 * connected to or moving onto a chosen Wi-Fi network, and moves selected devices onto that network
 * or off it. Discovery events are merged on the UI dispatcher into DevicesDetected: changed or new
 * entries are marked dirty and stale ones are dropped. CheckDirtyDevices then contacts dirty
 * devices for status, copies the ones that answer into DevicesConnected, and can move a device
 * found on a link-local address. Connect starts every move, whether from the commands, the error
 * window's retry or that automatic path. A 5-second timer refreshes the network list and repeats
 * the dirty check, and a 1-second timer shows or updates a connection error window; both lists are
 * locked on the collection objects themselves.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using ZalrevelUserControlsPublic.Startup.DeviceSetup;
using ZalrevelUserControlsPublic.Tools;
using Lleap.EventHub.Handler.Services.LleapEventHubHandler;
using Lleap.Ui.Base.Resources.Life;

namespace DeviceConnectionManagement
{
    /// <summary>
    /// Derives from NotifyPropertyChangedBase. The computed properties CanConnectAny,
    /// CanDisconnectAny and AnyDevicesDetected have no backing field, so each path that changes
    /// selection or list contents raises their change notification itself through
    /// NotifyPropertyChanged.
    /// </summary>
    public class DeviceConnectionManagementViewModel : NotifyPropertyChangedBase
    {
        #region properties
        /// <summary>
        /// Created in the constructor, where its network-changed callback and its PropertyChanged
        /// event are wired to OnNetworkChanged and _NetworkChoice_PropertyChanged.
        /// </summary>
        public NetworkDeviceChoiceViewModel NetworkChoice => _NetworkChoice;
        /// <summary>
        /// Devices reported by discovery. The collection instance is also the lock object for every
        /// read and change of the list, and entries that match a connected device are kept but
        /// flagged IsHidden.
        /// </summary>
        public ObservableCollection<SimulatorViewModel> DevicesDetected { get; set; }
        /// <summary>
        /// Separate view-model copies of devices that are connected or being moved. The instance is
        /// the lock for this list, and code that holds both lists usually takes this lock before
        /// the DevicesDetected one.
        /// </summary>
        public ObservableCollection<SimulatorViewModel> DevicesConnected { get; set; }

        /// <summary>
        /// The getter builds a new command on each read. Every connected device is selected, with
        /// no check of CanSelect or IsHidden.
        /// </summary>
        public ICommand SelectAllConnectedCommand => new DelegateCommand((o) =>
        {
            try
            {
                var allSelected = true;
                lock (DevicesConnected)
                {
                    foreach (var simulator in DevicesConnected)
                        allSelected &= simulator.IsSelected;
                    // Sets IsSelected on each connected entry, after the pass above has looked at
                    // every entry.
                    foreach (var simulator in DevicesConnected)
                        simulator.IsSelected = true;
                }
            }
            catch (Exception e)
            {
                ZalrevelUserControlsPublic.Tools.Log.Error(e, "Error when setting simulators to selected");
            }
        });
        /// <summary>
        /// Selects only detected devices that are visible and selectable. Hidden entries are those
        /// already matched in DevicesConnected, so they are left unselected and cannot be connected
        /// twice.
        /// </summary>
        public ICommand SelectAllDetectedCommand => new DelegateCommand((o) =>
        {
            try
            {
                var allSelected = true;
                lock (DevicesDetected)
                {
                    foreach (var simulator in DevicesDetected)
                        allSelected &= simulator.IsSelected;
                    foreach (var simulator in DevicesDetected)
                        if (!simulator.IsHidden && simulator.CanSelect)
                            simulator.IsSelected = true;
                }
            }
            catch (Exception e)
            {
                ZalrevelUserControlsPublic.Tools.Log.Error(e, "Error when setting simulators to selected");
            }
        });
        /// <summary>
        /// Takes the selected detected devices, asks for enterprise credentials when the network
        /// needs them, then moves each device onto the current Wi-Fi selection.
        /// </summary>
        public ICommand ConnectCommand => new DelegateCommand((o) =>
        {
            try
            {
                // A snapshot is taken under the lock, so the credentials dialog and the moves run
                // without holding DevicesDetected.
                var selected = new List<SimulatorViewModel>();

                lock (DevicesDetected)
                {
                    foreach (var simulator in DevicesDetected)
                        if (simulator.IsSelected)
                            selected.Add(simulator);
                }
                // Counts the snapshot entries that are still selected; this count only decides
                // whether the credentials dialog is shown.
                var selectedCount = 0;
                foreach (var item in selected)
                {
                    if (item.IsSelected)
                        selectedCount++;
                }
                // This command-line switch forces the enterprise-credentials path even on a
                // network that does not ask for a username.
                if (Environment.CommandLine.Contains("/simulateEnterpriseNetwork"))
                    NetworkChoice.RequiresUsername = true;
                if (NetworkChoice != null && NetworkChoice.RequiresUsername && selectedCount > 0)
                {
                    // While this field is set, the discovery handler neither adds new devices nor
                    // applies changed data, so the list the dialog was built from stays put until
                    // the field is cleared again.
                    userPassWindow = new SetDeviceUsernamePassWindow(Application.Current.MainWindow, NetworkChoice.NetworkName, selected, _lleapEventHubHandlerService);
                    userPassWindow.ShowDialog();
                    // On cancel no device is moved, and the field is cleared so discovery merging
                    // resumes.
                    if (!userPassWindow.Connect)
                    {
                        userPassWindow = null;
                        return;
                    }
                }
                // Nothing is moved when no Wi-Fi network is selected, but the dialog field is
                // still cleared and the dirty check still runs.
                foreach (var item in selected)
                    if (item.IsSelected && NetworkChoice.WifiSelection != null)
                    {
                        // Credentials stay empty when no dialog was shown or when no dialog row
                        // has a DeviceName equal to the device's Name; for example, a device whose
                        // name is missing from DeviceItems gets "" for both values.
                        var user = "";
                        var pass = "";
                        if (userPassWindow != null)
                        {
                            foreach (var userItem in userPassWindow.ViewModel.DeviceItems)
                                if (userItem.DeviceName == item.Name)
                                {
                                    user = userItem.Username;
                                    pass = userItem.Password;
                                    break;
                                }
                        }
                        // The SSID comes from WifiSelection.Name here, while the error-window
                        // retry and the link-local move pass NetworkChoice.NetworkName.
                        Connect(item, NetworkChoice.WifiSelection.Name, user, pass);
                    }
                // Clearing the dialog field lets the discovery handler add and update devices
                // again.
                userPassWindow = null;
                // Both flags are raised because the moves change which entries are selectable in
                // each list.
                NotifyPropertyChanged(() => CanConnectAny);
                NotifyPropertyChanged(() => CanDisconnectAny);

                // Re-evaluates hidden and dirty entries at once instead of waiting for the next
                // 5-second tick.
                CheckDirtyDevices();
            }
            catch (Exception e)
            {
                ZalrevelUserControlsPublic.Tools.Log.Error(e, "Error when connecting simulator");
            }
        });
        /// <summary>
        /// Disconnects each selected connected device by calling Connect with an empty SSID, which
        /// starts a move with no network and then drops the device from DevicesConnected.
        /// </summary>
        public ICommand DisconnectCommand => new DelegateCommand((o) =>
        {
            try
            {
                // The selection is copied under the lock because Connect removes entries from
                // DevicesConnected while the loop below runs.
                var selected = new List<SimulatorViewModel>();
                lock (DevicesConnected)
                {
                    foreach (var simulator in DevicesConnected)
                        if (simulator.IsSelected)
                            selected.Add(simulator);
                }

                foreach (var item in selected)
                {
                    Connect(item, "", "", "");
                    // Recording the name stops the link-local path in CheckDirtyDevices from
                    // moving this device back onto the network; this class only adds names and
                    // only checks whether a key is present.
                    lock (_hasBeenDisconnected)
                    {
                        _hasBeenDisconnected[item.Name] = true;
                    }
                }
                NotifyPropertyChanged(() => CanConnectAny);
                NotifyPropertyChanged(() => CanDisconnectAny);
            }
            catch (Exception e)
            {
                ZalrevelUserControlsPublic.Tools.Log.Error(e, "Error when connecting simulator");
            }
                        
        });
        /// <summary>
        /// Does nothing unless CloseRequest has a subscriber.
        /// </summary>
        public ICommand CloseCommand => new DelegateCommand((o) =>
        {
            if (CloseRequest != null) {
                // Discovery and both timers are stopped only when someone listens for the close
                // request.
                if (_discoveryManager != null) {
                    _discoveryManager.Stop();
                }
                _tickTimer.Stop();
                _errorTickTimer.Stop();
                CloseRequest.Invoke();
            }
        });

        /// <summary>
        /// Raised by CloseCommand after discovery and both timers have been stopped.
        /// </summary>
        public event Action CloseRequest;

        /// <summary>
        /// True as soon as one detected device is both selected and selectable; the loop returns on
        /// the first match, and an empty list gives false.
        /// </summary>
        public bool CanConnectAny
        {
            get
            {
                lock (DevicesDetected)
                {
                    foreach (var simulator in DevicesDetected)
                        if (simulator.IsSelected && simulator.CanSelect)
                            return true;
                }
                return false;
            }
        }
        /// <summary>
        /// Same test as CanConnectAny, applied to the connected list.
        /// </summary>
        public bool CanDisconnectAny
        {
            get
            {
                lock (DevicesConnected)
                {
                    foreach (var simulator in DevicesConnected)
                        if (simulator.IsSelected && simulator.CanSelect)
                            return true;
                }
                return false;
            }
        }
        /// <summary>
        /// Reads Count without taking the DevicesDetected lock.
        /// </summary>
        public bool AnyDevicesDetected
        {
            get
            {
                return DevicesDetected.Count > 0;
            }
        }

        #endregion

        #region private
        /// <summary>
        /// Passed on to the network chooser, the credentials dialog and the connection error
        /// window.
        /// </summary>
        private readonly LleapEventHubHandlerService _lleapEventHubHandlerService;
        /// <summary>
        /// Owner window for the connection error window.
        /// </summary>
        private System.Windows.Window _owner;
        /// <summary>
        /// Names of devices the user disconnected. Only the presence of a key matters; the value is
        /// always true.
        /// </summary>
        private Dictionary<string, bool> _hasBeenDisconnected = new Dictionary<string, bool>();
        /// <summary>
        /// Names of devices for which a status contact has been started. The discovery handler uses
        /// it so that a known device seen over BLE for the first time counts as new data only if it
        /// was never contacted.
        /// </summary>
        private Dictionary<string, bool> _hasBeenContacted = new Dictionary<string, bool>();
        private ZalrevelUserControlsPublic.SimulatorDiscovery.SimulatorDiscoveryManager _discoveryManager;
        /// <summary>
        /// Serializes the link-local auto-move tasks, so only one retry loop runs at a time even
        /// when several devices fail their status check together.
        /// </summary>
        private object _linkLocalLock = new object();
        /// <summary>
        /// Wi-Fi name from the last handled WifiSelection change; the lists are cleared only when
        /// the selection moves to a different name.
        /// </summary>
        private string _lastNetworkName = "";

        private NetworkDeviceChoiceViewModel _NetworkChoice;
        /// <summary>
        /// 5-second tick. Each tick turns the timer off, and CheckDirtyDevices turns it back on, so
        /// ticks never overlap.
        /// </summary>
        private System.Timers.Timer _tickTimer;
        /// <summary>
        /// 1-second tick that polls connected devices for failures; it stays enabled until
        /// CloseCommand stops it.
        /// </summary>
        private System.Timers.Timer _errorTickTimer;

        /// <summary>
        /// While true, no new error window is opened. The cancel and skip buttons set it, the
        /// link-local retry loop sets it, and each Connect call clears it.
        /// </summary>
        private bool _errorIgnoreFlag = false;
        #endregion

        /// <summary>
        /// Order matters: both lists exist before the network chooser, timers and discovery can
        /// call back into this object.
        /// </summary>
        public DeviceConnectionManagementViewModel(System.Windows.Window owner, LleapEventHubHandlerService lleapEventHubHandlerService)
        {
            _lleapEventHubHandlerService = lleapEventHubHandlerService;
            DevicesConnected = new ObservableCollection<SimulatorViewModel>();
            DevicesDetected = new ObservableCollection<SimulatorViewModel>();
            _owner = owner;

            _NetworkChoice = new ZalrevelUserControlsPublic.Startup.DeviceSetup.NetworkDeviceChoiceViewModel(owner, () =>
            {
                OnNetworkChanged();
            }, _lleapEventHubHandlerService);
            _NetworkChoice.PropertyChanged += _NetworkChoice_PropertyChanged;
            // Drives OnMainTick, which runs NetworkChoice.Tick and CheckDirtyDevices on a task.
            _tickTimer = new System.Timers.Timer(5000);
            _tickTimer.Elapsed += OnMainTick;
            _tickTimer.Start();
            // Drives OnErrorTimerTick.
            _errorTickTimer = new System.Timers.Timer(1000);
            _errorTickTimer.Elapsed += OnErrorTimerTick;
            _errorTickTimer.Start();
            // Runs one tick right away on the thread pool so the network list fills without
            // waiting five seconds; this call also turns the tick timer off until
            // CheckDirtyDevices turns it on again.
            ThreadPool.QueueUserWorkItem((o) =>
            {
                ZalrevelUserControlsPublic.Tools.Log.Info("Initial wifi network tick");
                OnMainTick(null, null); //pre populate network list.
            });
            _discoveryManager = new ZalrevelUserControlsPublic.SimulatorDiscovery.SimulatorDiscoveryManager(false);
            // Each discovery change is handled in _discoveryManager_SimulatorsChanged.
            _discoveryManager.SimulatorsChanged += _discoveryManager_SimulatorsChanged;
            _discoveryManager.Start();
        }

        /// <summary>
        /// Reacts only when WifiSelection changes to a network with a different name. Discovery is
        /// stopped and both lists are emptied, and OnNetworkChanged starts discovery again once the
        /// new network reports success.
        /// </summary>
        private void _NetworkChoice_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "WifiSelection")
            {
                if (NetworkChoice.WifiSelection != null && NetworkChoice.WifiSelection.Name != _lastNetworkName)
                {
                    // Runs on the window dispatcher so the bound collections are cleared on the UI
                    // thread.
                    ZalrevelUserControlsPublic.Tools.Tools.WindowDispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            // The lists are cleared only when discovery is running, but the
                            // remembered name is updated either way, so this network change is not
                            // handled again.
                            if (_discoveryManager.IsRunning)
                            {
                                _discoveryManager.Stop();
                                lock (DevicesConnected)
                                {
                                    DevicesConnected.Clear();
                                    NotifyPropertyChanged(() => DevicesConnected);
                                    NotifyPropertyChanged(() => CanDisconnectAny);
                                }
                                lock (DevicesDetected)
                                {
                                    DevicesDetected.Clear();
                                    NotifyPropertyChanged(() => DevicesDetected);
                                    NotifyPropertyChanged(() => CanConnectAny);
                                }
                            }
                            _lastNetworkName = NetworkChoice.WifiSelection.Name;
                        }
                        catch { }
                    }));
                }
            }
        }

        /// <summary>
        /// Merges the discovery manager's current simulators and LLEAP clients into the two lists.
        /// It does nothing when no window dispatcher exists; otherwise the work runs on that
        /// dispatcher and ends with a dirty-device check.
        /// </summary>
        private void _discoveryManager_SimulatorsChanged()
        {
            if (ZalrevelUserControlsPublic.Tools.Tools.WindowDispatcher != null)
            {
                ZalrevelUserControlsPublic.Tools.Tools.WindowDispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // The full discovery lists go to SimulatorViewModel before any view models
                        // are built from them below.
                        SimulatorViewModel.SetBonjourClients(_discoveryManager.Simulators);
                        // This host's own name, used below to leave out the local LLEAP instance.
                        var myBonjour = NetDataLib.HostNameInfo.GetBonjourAndAliveDataName();

                        //convert to simulatorviewmodel
                        var simulators = new List<SimulatorViewModel>();
                        foreach (var simulator in _discoveryManager.Simulators)
                        {
                            if (!simulator.IsVirtual) //these ending up on Virtual mode launching Virtual sim instead of physical
                            {
                                // Keeps a simulator whose mDNS name does not start with "simpad-",
                                // ignoring case, or that has a BLE device. A null mDNS name gives
                                // null, which is not equal to false, so such a simulator is kept
                                // only when it has a BLE device.
                                if (simulator.MDNSFullName?.ToLower().StartsWith("simpad-") == false || simulator.BLE_Device != null)
                                {
                                    simulators.Add(new SimulatorViewModel(simulator, null));
                                }
                            }
                        }
                        SimulatorViewModel.SetLLEAPClients(_discoveryManager.LLEAPClients);
                        // LLEAP clients need a non-empty IPList. A client whose lower-cased mDNS
                        // name contains this host's lower-cased name is left out unless
                        // /allowLocalLLEAP is on the command line; for example, host "lab-pc"
                        // excludes a client named "LAB-PC.local".
                        foreach (var llClient in _discoveryManager.LLEAPClients)
                        {
                            if (!String.IsNullOrEmpty(llClient.IPList))
                            {
                                if (Environment.CommandLine.Contains("/allowLocalLLEAP") || !llClient.MDNSFullName.ToLowerInvariant().Contains(myBonjour.ToLowerInvariant()))
                                    simulators.Add(new SimulatorViewModel(null, llClient, null));
                            }
                        }

                        // The whole merge holds DevicesConnected, taking DevicesDetected and
                        // per-device StatusLock inside it, the same order CheckDirtyDevices uses.
                        lock (DevicesConnected)
                        {
                            // If any connected device is mid-move, existing entries are still
                            // updated, but no new device is added and the stale-removal pass is
                            // skipped.
                            var hasMoving = false;
                            foreach (var dev in DevicesConnected)
                            {
                                lock (dev.StatusLock)
                                {
                                    hasMoving |= dev.IsMoving;
                                }
                            }
                            foreach (var sim in simulators)
                            {
                                // LastDiscovery is what the ten-second stale check below compares
                                // against.
                                sim.LastDiscovery = DateTime.Now;
                                var alreadyDetected = false;
                                lock (DevicesDetected)
                                {
                                    foreach (var item in DevicesDetected)
                                        if (item.EqualEnough(sim))
                                        {
                                            item.LastDiscovery = DateTime.Now;
                                            alreadyDetected = true;
                                            var newDeviceData = false;
                                            if (sim.Simulator != null && item.Simulator != null)
                                            {
                                                // A known Wi-Fi device seen over BLE for the first
                                                // time counts as new data only if it was never
                                                // contacted for status.
                                                if (sim.Simulator.BLE_Device != null && item.Simulator.BLE_Device == null)
                                                {
                                                    bool contacted = false;
                                                    lock (_hasBeenContacted)
                                                    {
                                                        contacted = _hasBeenContacted.ContainsKey(item.Name);
                                                    }
                                                    if (!contacted)
                                                    {
                                                        newDeviceData = true;
                                                    }
                                                }
                                                // A changed IP or IPList counts as new data, and so
                                                // does a device that is no longer in use while the
                                                // stored copy still is.
                                                if (!newDeviceData && !string.IsNullOrEmpty(sim.Simulator.IP))
                                                {
                                                    newDeviceData |= sim.Simulator.IP != item.Simulator.IP || sim.Simulator.IPList != item.Simulator.IPList;
                                                    if (!sim.InUse && item.InUse)
                                                        newDeviceData = true; //On second device, we need to update the in use device data immediately
                                                }
                                            }
                                            if (sim.LLEAPClient != null && item.LLEAPClient != null)
                                            {
                                                newDeviceData |= sim.LLEAPClient.IP != item.LLEAPClient.IP || sim.LLEAPClient.IPList != item.LLEAPClient.IPList;
                                            }
                                            // A Simulator appearing on one side only counts as new
                                            // data, unless the fresh result has a Simulator whose
                                            // IP is empty.
                                            if ((sim.Simulator == null && item.Simulator != null)
                                                || (sim.Simulator != null && item.Simulator == null))
                                            {
                                                if (sim.Simulator == null || !string.IsNullOrEmpty(sim.Simulator.IP))
                                                    newDeviceData = true;
                                            }
                                            // An LLEAP client appearing on one side only always
                                            // counts as new data.
                                            if ((sim.LLEAPClient == null && item.LLEAPClient != null)
                                                || (sim.LLEAPClient != null && item.LLEAPClient == null))
                                            {
                                                newDeviceData = true;
                                            }
                                            //new device data, but not if we're in the middle of moving the device
                                            if (newDeviceData && userPassWindow == null)
                                            {
                                                ZalrevelUserControlsPublic.Tools.Log.Info(item.Name + ": Info changed, dirtyFlag set and Update called:" + item); //store off before updating so we have *old* data in the log message.
                                                // Marked dirty after the update so CheckDirtyDevices
                                                // contacts the device with its new data.
                                                item.Update(sim); //needed to update device names on BLE / wifi check
                                                item.IsDirty = true;
                                                ZalrevelUserControlsPublic.Tools.Log.Info(sim.Name + ": After Update: " + sim.ToString());
                                            }
                                        }
                                }
                                // Connected copies are refreshed in place but never marked dirty,
                                // because the dirty check reads only detected devices.
                                foreach (var item in DevicesConnected)
                                    if (item.EqualEnough(sim))
                                        item.Update(sim);
                                // A new device is added only when nothing is moving and no
                                // credentials dialog is open. It is marked dirty so the next dirty
                                // check contacts it.
                                if (!alreadyDetected && !hasMoving && userPassWindow == null)
                                {
                                    ZalrevelUserControlsPublic.Tools.Log.Info(sim.Name + ": Detected new device: " + sim);
                                    DevicesDetected.Add(sim);
                                    sim.ClearToolInUse(); //don't delay for tools not in-use
                                    sim.IsDirty = true;
                                }
                            }
                            // Returning here skips the stale removal, the property notifications
                            // and the dirty check; the next discovery event repeats the whole
                            // pass.
                            if (hasMoving)
                            {
                                return;
                            }
                            // Drops a detected device that is not contacting or moving and whose
                            // LastDiscovery is more than 10 seconds old: one last seen 12 s ago
                            // goes, one seen 8 s ago stays.
                            var removeItems = new List<SimulatorViewModel>();
                            //remove stale items
                            lock (DevicesDetected)
                            {
                                foreach (var item in DevicesDetected)
                                {
                                    lock (item.StatusLock)
                                    {
                                        var remove = false;
                                        foreach (var sim in simulators)
                                            if (item.EqualEnough(sim))
                                            {
                                                remove = true;
                                                break;
                                            }
                                        // The match flag set above is cleared when any other
                                        // detected entry differs from this one, so with two or
                                        // more distinct entries the result depends only on the age
                                        // check.
                                        foreach (var otherItem in DevicesDetected)
                                            if (otherItem != item)
                                                if (!item.EqualEnough(otherItem))
                                                {
                                                    remove = false;
                                                    break;
                                                }
                                        if (!remove && !item.IsContacting && !item.IsMoving)
                                            if (DateTime.Now - item.LastDiscovery > new TimeSpan(0, 0, 10))
                                                removeItems.Add(item);
                                    }
                                }
                                foreach (var item in removeItems)
                                {
                                    ZalrevelUserControlsPublic.Tools.Log.Info(item.Name + ": Removing detected device (no longer detected): " + item);
                                    // Removed after the enumeration, so the list is not changed
                                    // while it is being read.
                                    DevicesDetected.Remove(item);
                                }
                            }
                            // Connected entries get the same 10-second rule, using only the match
                            // against current discovery results; DevicesConnected is still locked
                            // here.
                            removeItems = new List<SimulatorViewModel>();
                            foreach (var item in DevicesConnected)
                            {
                                lock (item.StatusLock)
                                {
                                    var remove = false;
                                    foreach (var sim in simulators)
                                        if (item.EqualEnough(sim))
                                        {
                                            remove = true;
                                            break;
                                        }
                                    if (!remove && !item.IsContacting && !item.IsMoving)
                                        if (DateTime.Now - item.LastDiscovery > new TimeSpan(0, 0, 10))
                                            removeItems.Add(item);
                                }
                            }

                            foreach (var item in removeItems)
                            {
                                DevicesConnected.Remove(item);
                            }
                        }
                        // The flags and AnyDevicesDetected depend on the list contents changed
                        // above, so they are all raised here.
                        NotifyPropertyChanged(() => DevicesDetected);
                        NotifyPropertyChanged(() => CanConnectAny);
                        NotifyPropertyChanged(() => CanDisconnectAny);
                        NotifyPropertyChanged(() => AnyDevicesDetected);
                        // Runs at once so new or dirty entries are contacted without waiting for
                        // the next 5-second tick.
                        CheckDirtyDevices();
                    }
                    catch (Exception e)
                    {
                        ZalrevelUserControlsPublic.Tools.Log.Error(e, "Error in _discoveryManager_SimulatorsChanged");
                    }
                }));
            }
        }
        /// <summary>
        /// Timer callback on a pool thread. The timer is turned off first, and CheckDirtyDevices
        /// turns it back on when the task finishes, so a slow NetworkChoice.Tick cannot pile up
        /// ticks.
        /// </summary>
        private void OnMainTick(object sender, EventArgs args)
        {
            _tickTimer.Enabled = false;
            new System.Threading.Tasks.Task(() =>
            {
                NetworkChoice.Tick();
                CheckDirtyDevices();
            }).Start();
        }
        /// <summary>
        /// Sets IsHidden on each detected device from the connected list and starts a status
        /// contact for dirty ones. Devices that answer are copied into DevicesConnected; a failed
        /// one with an IP may be moved automatically when it sits on a link-local address. It is
        /// called from the tick task, both commands, the discovery handler and the link-local task.
        /// </summary>
        private void CheckDirtyDevices()
        {
            // Nothing is checked while any connected device is moving, so no status contact or
            // automatic move competes with a move in progress. Returning early still re-enables
            // the tick timer, so the network list keeps refreshing.
            lock (DevicesConnected)
            {
                foreach (var d in DevicesConnected)
                {
                    lock (d.StatusLock)
                    {
                        if (d.IsMoving)
                        {
                            if (_tickTimer != null)
                                _tickTimer.Enabled = true;
                            return;
                        }
                    }
                }
                // DevicesDetected is taken inside DevicesConnected, and each item's StatusLock
                // inside both.
                lock (DevicesDetected)
                {
                    foreach (var item in DevicesDetected)
                    {
                        var contact = false;
                        lock (item.StatusLock)
                        {
                            // An item matching any connected entry is hidden. When that entry can
                            // no longer be selected, the item is skipped entirely and not
                            // contacted.
                            var foundConnected = false;
                            var found = false;
                            foreach (var d in DevicesConnected)
                                if (d.EqualEnough(item))
                                {
                                    found = true;
                                    foundConnected = !d.CanSelect;
                                    break;
                                }
                            item.IsHidden = found;
                            if (foundConnected)
                                continue;
                            // An item is contacted when it is dirty, or when it has a BLE device
                            // with Wi-Fi control and a non-null UnmovableStatus, so such devices
                            // are checked again on each pass.
                            contact = (item.IsDirty || (item.BLEDevice != null && item.UnmovableStatus != null
                                && item.BLEDevice.HasWifiControl));
                        }
                        // IsToSoonForStatusCheck holds back repeated contacts; a skipped item
                        // keeps its dirty flag and is tried on a later pass.
                        if (contact && !item.IsToSoonForStatusCheck())
                        {
                            // Recorded before the contact starts, so a later BLE sighting of this
                            // device is no longer treated as new data by the discovery handler.
                            lock (_hasBeenContacted)
                            {
                                _hasBeenContacted[item.Name] = true;
                            }
                            // The callback applies the result to the detected item. On success a
                            // connected copy is added unless a matching one exists, and the dirty
                            // flag is cleared.
                            item.ContactForStatus(NetworkChoice.NetworkName, NetworkChoice.RequiresUsername, (sim) =>
                            {
                                try
                                {
                                    item.Update(sim);
                                    if (!sim.IsFailed)
                                    {
                                        lock (DevicesConnected)
                                        {
                                            bool alreadyThere = false;
                                            foreach (var device in DevicesConnected)
                                            {
                                                if (device.EqualEnough(item))
                                                {
                                                    alreadyThere = true;
                                                    break;
                                                }
                                            }
                                            if (!alreadyThere)
                                            {
                                                ZalrevelUserControlsPublic.Tools.Log.Info(sim.Name + ": Added as connected");
                                                DevicesConnected.Add(new SimulatorViewModel(sim, true));
                                                NotifyPropertyChanged(() => DevicesConnected);
                                            }
                                        }
                                        item.IsDirty = false;
                                    }
                                    else
                                    {
                                        // A BLE-only device has no address to retry, so its
                                        // failed status check clears the dirty flag.
                                        if (item.Simulator == null && item.LLEAPClient == null)
                                        {
                                            //obviously no errors from BLE device
                                            item.IsDirty = false;
                                        }
                                        else if (!String.IsNullOrEmpty(item.Simulator?.IP) || !String.IsNullOrEmpty(item.LLEAPClient?.IP)) //No IPList because the sim vm will handle it internal
                                        {
                                            if (!sim.IsFailed)
                                                item.IsDirty = false;
                                            // The automatic move runs on its own task because it
                                            // pings and may sleep between retries.
                                            new System.Threading.Tasks.Task(() =>
                                            {
                                                try
                                                {
                                                    lock (_linkLocalLock)
                                                    {
                                                        bool hasBeenDisconnected = false;
                                                        lock (_hasBeenDisconnected)
                                                        {
                                                            hasBeenDisconnected = _hasBeenDisconnected.ContainsKey(item.Name);
                                                        }
                                                        // A device that is moving, hidden because it is
                                                        // already connected, or disconnected by the user is
                                                        // left alone.
                                                        if (item.IsMoving || item.IsHidden || hasBeenDisconnected)
                                                        {
                                                            return;
                                                        }
                                                        // The device is moved to the current network with
                                                        // its stored enterprise credentials only when
                                                        // NetDataLib.NetworkTools.IsLinkLocal says its best
                                                        // address is link-local.
                                                        var bestIP = item.PingToFindBestIP();
                                                        if (bestIP != null && NetDataLib.NetworkTools.IsLinkLocal(bestIP))
                                                        {
                                                            ZalrevelUserControlsPublic.Tools.Log.Info(item.Name + ": Link local detected");
                                                            Connect(item, NetworkChoice.NetworkName, item.EnterpriseUsername, item.EnterprisePassword);
                                                            // Up to five retries, 2 seconds apart, each only
                                                            // while the device still reports a failure. Example:
                                                            // the first move fails, retries one and two fail and
                                                            // retry three works, so the loop stops after 4
                                                            // seconds of sleep and six Connect calls.
                                                            for (int i = 0; i < 5; i++)
                                                            {
                                                                if (item.IsFailed)
                                                                {
                                                                    _errorIgnoreFlag = true; //swallow error while retrying
                                                                    item.IsFailed = false;
                                                                    // Each retry goes through Connect, which resets the
                                                                    // ignore flag, so the flag is set again after every
                                                                    // attempt to keep the error window closed while
                                                                    // retrying.
                                                                    Connect(item, NetworkChoice.NetworkName, item.EnterpriseUsername, item.EnterprisePassword);
                                                                    _errorIgnoreFlag = true;
                                                                    if (!item.IsFailed)
                                                                        break;
                                                                    System.Threading.Thread.Sleep(2000);
                                                                }
                                                                else break;
                                                            }
                                                            // Failures may be reported again once the retries
                                                            // end, and a fresh check picks up the device's new
                                                            // state.
                                                            _errorIgnoreFlag = false;
                                                            CheckDirtyDevices();
                                                        }
                                                    }
                                                }
                                                catch (Exception e)
                                                {
                                                    ZalrevelUserControlsPublic.Tools.Log.Error(e, item.Name + ": Error auto moving link local device");
                                                    // Marked dirty so the next pass contacts the device
                                                    // again.
                                                    item.IsDirty = true;
                                                }
                                            }).Start();
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    // A failure inside the callback also leaves the item dirty.
                                    ZalrevelUserControlsPublic.Tools.Log.Error(e, item.Name + ": Error contacting dirty device");
                                    item.IsDirty = true; //try again
                                }
                            });
                        }
                    }
                }
            }
            // Runs whether or not devices were contacted, so the tick timer comes back on and the
            // button flags reflect the new hidden and connected state.
            if (ZalrevelUserControlsPublic.Tools.Tools.WindowDispatcher != null)
            {
                ZalrevelUserControlsPublic.Tools.Tools.WindowDispatcher.BeginInvoke(new Action(() =>
                {
                    if (_tickTimer != null)
                        _tickTimer.Enabled = true;
                    NotifyPropertyChanged(() => CanConnectAny);
                    NotifyPropertyChanged(() => CanDisconnectAny);
                }));
            }
        }

        /// <summary>
        /// Set only while ConnectCommand shows its credentials dialog and runs the moves; a
        /// non-null value pauses discovery merging.
        /// </summary>
        SetDeviceUsernamePassWindow userPassWindow;
        /// <summary>
        /// Chooses between the connect-failed and disconnect-failed messages in the error window.
        /// </summary>
        bool _lastWasDisconnect;
        /// <summary>
        /// Moves one device: a non-empty ssid connects it and an empty ssid disconnects it. Both
        /// paths go through StartMove, and each call clears _errorIgnoreFlag. A device that cannot
        /// be selected is ignored.
        /// </summary>
        private void Connect(SimulatorViewModel simulator, string ssid, string user, string pass)
        {
            _lastWasDisconnect = String.IsNullOrEmpty(ssid);
            _errorIgnoreFlag = false;
            try
            {
                if (!simulator.CanSelect)
                    return;
                if (ssid != "")
                {
                    //connecting
                    bool found = false;
                    // The existing connected entry is reused when one matches. If that entry is
                    // already moving, the call returns without starting a second move.
                    lock (DevicesConnected)
                    {
                        foreach (var sim in DevicesConnected)
                        {
                            if (sim.EqualEnough(simulator))
                            {
                                simulator = sim;
                                found = true;
                                if (!sim.IsMoving)
                                {
                                    break;
                                }
                                else
                                {
                                    ZalrevelUserControlsPublic.Tools.Log.Info("Device already moving");
                                    return;
                                }
                            }
                        }
                    }
                    // With no match, a connected copy is made and the detected entry is
                    // deselected. The copy is added through a synchronous dispatcher Invoke so it
                    // is in the list before StartMove runs.
                    if (!found)
                    {
                        var connectSim = new SimulatorViewModel(simulator, true);
                        simulator.IsSelected = false;
                        simulator = connectSim;
                        if (ZalrevelUserControlsPublic.Tools.Tools.WindowDispatcher != null)
                        {
                            ZalrevelUserControlsPublic.Tools.Tools.WindowDispatcher.Invoke(() =>
                            {
                                try
                                {
                                    ZalrevelUserControlsPublic.Tools.Log.Info(simulator.Name + ": Added as connected");
                                    lock (DevicesConnected)
                                    {
                                        DevicesConnected.Add(connectSim);
                                        NotifyPropertyChanged(() => DevicesConnected);
                                    }
                                }
                                catch { }
                            });
                        }
                    }
                    // Matching detected entries are hidden at once so they do not show in both
                    // lists while the move runs.
                    lock (DevicesDetected)
                        foreach (var sim in DevicesDetected)
                        {
                            if (sim.EqualEnough(simulator))
                            {
                                sim.IsHidden = true;
                            }
                        }
                }
                lock (DevicesConnected)
                    NotifyPropertyChanged(() => DevicesConnected); //wasn't always updating move status
                lock (DevicesDetected)
                    NotifyPropertyChanged(() => DevicesDetected);
                // The completion callback is empty; the move's progress and failure are read from
                // IsMoving and IsFailed by the error timer and the dirty check.
                simulator.StartMove(ssid, user, pass, (o) =>
                {
                });
                // On disconnect, the device leaves the connected list and its detected entry is
                // marked dirty, so the next dirty check contacts it and clears IsHidden because no
                // connected match is left.
                if (ssid == "")
                {
                    if (ZalrevelUserControlsPublic.Tools.Tools.WindowDispatcher != null)
                    {
                        ZalrevelUserControlsPublic.Tools.Tools.WindowDispatcher.Invoke(() =>
                        {
                            try
                            {
                                lock (DevicesConnected)
                                {
                                    foreach (var sim in DevicesConnected)
                                    {
                                        if (sim.EqualEnough(simulator))
                                        {
                                            DevicesConnected.Remove(sim);
                                            break;
                                        }
                                    }
                                }
                                lock (DevicesDetected)
                                    foreach (var sim in DevicesDetected)
                                    {
                                        if (sim.EqualEnough(simulator))
                                        {
                                            sim.IsDirty = true;
                                            break;
                                        }
                                    }
                            }
                            catch { }
                        });
                    }
                }
            }
            catch (Exception e)
            {
                ZalrevelUserControlsPublic.Tools.Log.Error(e, simulator.Name + ": Error moving device");
            }
        }
        /// <summary>
        /// The one open connection error window, or null when none is shown.
        /// </summary>
        ZalrevelUserControlsPublic.Startup.DeviceSetup.ConnectionErrorWindow _connectionErrorWindow;
        /// <summary>
        /// Every second on the dispatcher, collects the names of failed connected devices and
        /// whether any device is moving. It opens the error window when there are failures, none is
        /// open and errors are not being ignored, and it updates or closes an open window.
        /// </summary>
        private void OnErrorTimerTick(object sender, EventArgs args)
        {
            if (ZalrevelUserControlsPublic.Tools.Tools.WindowDispatcher != null)
            {
                ZalrevelUserControlsPublic.Tools.Tools.WindowDispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        bool noError = false;
                        bool moving = false;
                        var errorDevices = new List<string>();
                        lock (DevicesConnected)
                        {
                            foreach (var device in DevicesConnected)
                            {
                                moving |= device.IsMoving;
                                if (device.IsFailed)
                                    errorDevices.Add(device.Name);
                            }
                        }
                        noError = errorDevices.Count == 0;
                        if (_connectionErrorWindow == null && !noError && !_errorIgnoreFlag)
                        {
                            _connectionErrorWindow = new ConnectionErrorWindow(_owner, () =>
                            {
                                try
                                {
                                    // Retry resets the ignore flag and reconnects each failed
                                    // device. It leaves the window open, so the window keeps
                                    // showing progress and closes once no failure and no move
                                    // remain.
                                    _errorIgnoreFlag = false;
                                    lock (DevicesConnected)
                                    {
                                        foreach (var device in DevicesConnected)
                                        {
                                            if (device.IsFailed)
                                            {
                                                try
                                                {
                                                    // The C# lock is re-entrant, so Connect's own lock
                                                    // on DevicesConnected does not block on this thread.
                                                    Connect(device, NetworkChoice.NetworkName, device.EnterpriseUsername, device.EnterprisePassword);
                                                }
                                                catch (Exception e)
                                                {
                                                    ZalrevelUserControlsPublic.Tools.Log.Error(e, device.Name + ": Error when retrying connection");
                                                }
                                            }
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    ZalrevelUserControlsPublic.Tools.Log.Error(e, "Error when retrying connection");
                                }
                            }, () =>
                            {
                                // Cancel and skip behave the same here: failures stop reopening
                                // the window until the next Connect clears the flag, the window is
                                // forgotten, and failed devices are removed.
                                _errorIgnoreFlag = true;
                                //cancel
                                _connectionErrorWindow = null;
                                RemoveFailed();
                            }, () =>
                            {
                                _errorIgnoreFlag = true;
                                //skip
                                _connectionErrorWindow = null;
                                RemoveFailed();
                            }, _lleapEventHubHandlerService);
                            _connectionErrorWindow.Show();
                        }
                        // The window closes only when there are no failures and nothing is moving.
                        // While something moves it shows a connecting text, prefixed by the
                        // failure message when some device failed; with failures and nothing
                        // moving it shows the failure message alone.
                        if (_connectionErrorWindow != null)
                        {
                            if (noError && !moving)
                            {
                                _connectionErrorWindow.Close();
                                _connectionErrorWindow = null;
                            }
                            else if (moving)
                            {
                                _connectionErrorWindow.IsConnecting = true;
                                // Example: devices A and B failed while another device moves gives
                                // the fail format filled with "A, B" and the network name, then a
                                // space, then the other-devices-connecting text.
                                _connectionErrorWindow.StatusText = (errorDevices.Count > 0
                                    ? String.Format((_lastWasDisconnect
                                    ? Properties.Resources.Status_DeviceConnectFailDisconnect_Format
                                    : Properties.Resources.Status_DeviceConnectFail_Format),
                                    String.Join(", ", errorDevices), NetworkChoice.NetworkName) + " " : "")
                                    + (errorDevices.Count > 0 ? Properties.Resources.Status_OtherDevicesConnecting : Properties.Resources.Status_Connecting);
                            }
                            else if (!noError)
                            {
                                _connectionErrorWindow.IsConnecting = false;
                                _connectionErrorWindow.StatusText = String.Format((_lastWasDisconnect
                                    ? Properties.Resources.Status_DeviceConnectFailDisconnect_Format
                                    : Properties.Resources.Status_DeviceConnectFail_Format),
                                    String.Join(", ", errorDevices), NetworkChoice.NetworkName);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        ZalrevelUserControlsPublic.Tools.Log.Error(e, "Error while checking for errors on devices");
                    }
                }));
            }
        }
        /// <summary>
        /// Removes connected devices that failed and are no longer moving; it runs later on the
        /// application dispatcher, so it returns before the removal happens.
        /// </summary>
        private void RemoveFailed()
        {
            try
            {
                if (Application.Current.Dispatcher != null)
                {
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            var removeList = new List<SimulatorViewModel>();
                            lock (DevicesConnected)
                            {
                                foreach (var device in DevicesConnected)
                                {
                                    if (device.IsFailed && !device.IsMoving)
                                    {
                                        removeList.Add(device);
                                    }
                                }
                                // Removed after the enumeration, under the same lock, so the
                                // collection is not changed while it is being read.
                                foreach (var device in removeList)
                                {
                                    DevicesConnected.Remove(device);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            ZalrevelUserControlsPublic.Tools.Log.Error(e, "Error removing failed items 2");
                        }
                    }));
                }
            }
            catch (Exception e)
            {
                ZalrevelUserControlsPublic.Tools.Log.Error(e, "Error removing failed items");
            }
        }

        /// <summary>
        /// Called by NetworkChoice when the network changes. Once the new network is connected with
        /// Success status and discovery is stopped, both lists are cleared and discovery starts
        /// again, which pairs with the stop in _NetworkChoice_PropertyChanged.
        /// </summary>
        private void OnNetworkChanged()
        {
            if (NetworkChoice.IsConnected)
            {
                if (ZalrevelUserControlsPublic.Tools.Tools.WindowDispatcher != null)
                {
                    ZalrevelUserControlsPublic.Tools.Tools.WindowDispatcher.BeginInvoke(new Action(() =>
                    {
                        if (NetworkChoice.Status == DeviceStatus.Success && !_discoveryManager.IsRunning)
                        {
                            ZalrevelUserControlsPublic.Tools.Log.Info("Starting discovery manager due to network change");
                            lock (DevicesConnected)
                            {
                                DevicesConnected.Clear();
                                NotifyPropertyChanged(() => DevicesConnected);
                                NotifyPropertyChanged(() => CanDisconnectAny);
                            }
                            lock (DevicesDetected)
                            {
                                DevicesDetected.Clear();
                                NotifyPropertyChanged(() => DevicesDetected);
                                NotifyPropertyChanged(() => CanConnectAny);
                            }
                            _discoveryManager.Start();
                        }
                    }));
                }
            }
        }
    }
}
