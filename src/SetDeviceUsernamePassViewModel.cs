/*
 * Steps through the selected devices one at a time so that a username and password can be entered
 * for each. The view owns the password box and reaches it through two callbacks: one copies the
 * box into the current item and one writes a password into the box. A third callback closes the
 * dialog with a connect flag. Back, Next and Connect each copy the box in before they move or
 * close.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;

namespace DeviceConnectionManagement
{
    public class SetDeviceUsernamePassViewModel : NotifyPropertyChangedBase
    {
        public List<SetDeviceUsernamePassItem> DeviceItems { get; set; }

        private int _deviceIndex;
        /// <summary>
        /// The public value is one-based for display, while _deviceIndex stays zero-based. For
        /// example, the second device has _deviceIndex 1 and DeviceIndex 2.
        /// </summary>
        public int DeviceIndex
        {
            get => _deviceIndex + 1;
            set
            {
                // Setting the index also switches Device and loads that item's password into the
                // box. A value below 1 or above NumDevices makes the list index throw.
                _deviceIndex = value - 1;
                NotifyPropertyChanged(() => DeviceIndex);
                NotifyPropertyChanged(() => IsLastDevice);
                Device = DeviceItems[_deviceIndex];
                _passwordSetter(Device.Password);
            }
        }

        public int NumDevices => DeviceItems.Count;

        /// <summary>
        /// True on the final device, for example 3 of 3. The view uses it to choose Connect over
        /// Next when Return is pressed.
        /// </summary>
        public bool IsLastDevice => DeviceIndex == NumDevices;

        public string NetworkName { get; set; }

        public ICommand CloseCommand
        {
            get
            {
                void LocalExecuteAction(object o)
                {
                    _closeRequester(false);
                }

                bool LocalCanExecute(object o)
                {
                    return true;
                }

                return new DelegateCommand(LocalExecuteAction, LocalCanExecute);
            }
        }

        public ICommand BackCommand
        {

            get
            {
                void LocalExecuteAction(object o)
                {
                    // On the first device, Back closes without connecting. Otherwise the current
                    // password is saved before the index moves, because moving reloads the box.
                    if (DeviceIndex <= 1)
                    {
                        _closeRequester(false);
                    }
                    else
                    {
                        _passwordUpdater();
                        DeviceIndex = DeviceIndex - 1; 
                    }
                }

                bool LocalCanExecute(object o)
                {
                    return true;
                }

                return new DelegateCommand(LocalExecuteAction, LocalCanExecute);
            }
        }

        public ICommand NextCommand
        {
            get
            {
                void LocalExecuteAction(object o)
                {
                    _passwordUpdater();
                    // The previous item is kept so that a blank next device can inherit its
                    // credentials. For example, device 1 with admin/pw moving to a blank device 2
                    // copies both values, raises Device again so bindings reread them, and puts pw
                    // in the box.
                    var previousDevice = Device;
                    DeviceIndex = DeviceIndex + 1;
                    if (Device.Username == "")
                    {
                        Device.Username = previousDevice.Username;
                        Device.Password = previousDevice.Password;
                        NotifyPropertyChanged(() => Device);
                        _passwordSetter(previousDevice.Password);
                    }
                }

                bool LocalCanExecute(object o)
                {
                    return true;
                }

                return new DelegateCommand(LocalExecuteAction, LocalCanExecute);
            }
        }

        public ICommand ConnectCommand
        {
            get
            {
                void LocalExecuteAction(object o)
                {
                    _passwordUpdater();
                    _closeRequester(true);
                }

                bool LocalCanExecute(object o)
                {
                    return true;
                }

                return new DelegateCommand(LocalExecuteAction, LocalCanExecute);
            }
        }

        private readonly Action<bool> _closeRequester;
        private readonly Action _passwordUpdater;
        private readonly Action<string> _passwordSetter;

        private SetDeviceUsernamePassItem _device;
        public SetDeviceUsernamePassItem Device
        {
            get => _device;

            set
            {
                _device = value;
                NotifyPropertyChanged(() => Device);
            }
        }

        public SetDeviceUsernamePassViewModel(string networkName, List<SimulatorViewModel> devices, Action<bool> closeRequester, Action passwordUpdater, Action<string> passwordSetter)
        {
            NetworkName = networkName;
            _closeRequester = closeRequester;
            _passwordUpdater = passwordUpdater;
            _passwordSetter = passwordSetter;
            
            DeviceItems = new List<SetDeviceUsernamePassItem>();

            foreach (var vm in devices)
            {
                if (vm.IsSelected)
                {
                    DeviceItems.Add(
                    new SetDeviceUsernamePassItem()
                    {
                        DeviceName = vm.Name,
                        Username = "",
                        Password = ""
                    });
                }
            }

            // At least one device must be selected; with none, DeviceItems[0] throws. The fields
            // are set directly, so no change events fire during construction.
            _device = DeviceItems[0];
            _deviceIndex = 0;
        }

    }

    public class SetDeviceUsernamePassItem
    {
        public string DeviceName { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }

    }

}
