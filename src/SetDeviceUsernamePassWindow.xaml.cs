/*
 * Hosts the per-device credential dialog. It builds the view model with callbacks tied to the
 * password box and to closing, and lets Return in the box save the password and then advance or
 * connect. The Connect field records whether the dialog closed to connect.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using Lleap.EventHub.Handler.Services.LleapEventHubHandler;

namespace DeviceConnectionManagement
{
    /// <summary>
    /// Interaction logic for SetDeviceUsernamePassWindow.xaml
    /// </summary>
    public partial class SetDeviceUsernamePassWindow : Lleap.Ui.Base.Bases.Windows.LleapBaseWindow
    {
        public bool Connect;
        public SetDeviceUsernamePassViewModel ViewModel
        {
            get;
            set;
        }

        public SetDeviceUsernamePassWindow(Window owner, string networkName, List<SimulatorViewModel> devices, LleapEventHubHandlerService lleapEventHubHandlerService) : base(lleapEventHubHandlerService)
        {
            Owner = owner;
            InitializeComponent();
            ViewModel = 

                new SetDeviceUsernamePassViewModel(networkName, devices, 
                b => {
                    // Close is queued on the application dispatcher instead of running inside the
                    // command. Connect is set first, so it already holds the flag when the window
                    // closes.
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            Connect = b;
                            Close();
                        }
                        catch(Exception)
                        {
                            //thrown when window doesn't exist anymore and close is called
                        }


                    }));
                },
                () => {
                    (DataContext as SetDeviceUsernamePassViewModel).Device.Password = this.PasswordBox1.Password;
                },
                str => {
                    // Loads a device's stored password into the box when the device changes or
                    // inherits the previous one's credentials.
                    this.PasswordBox1.Password = str;
                }
            );
            DataContext = ViewModel;

        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
         
            // A left-button press anywhere on the window drags it.
            if (e.ChangedButton == MouseButton.Left) DragMove();               
        }

        private void PasswordBox1_KeyDown(object sender, KeyEventArgs e)
        {
            // Return saves the box into the current item, then connects on the last device or
            // moves to the next. The commands copy the box again, which stores the same value.
            if (e.Key == Key.Return)
            {
                (DataContext as SetDeviceUsernamePassViewModel).Device.Password = this.PasswordBox1.Password;

                if ((DataContext as SetDeviceUsernamePassViewModel).IsLastDevice)
                {
                    (DataContext as SetDeviceUsernamePassViewModel).ConnectCommand.Execute(null);
                }
                else
                {
                    (DataContext as SetDeviceUsernamePassViewModel).NextCommand.Execute(null);
                }
            }
        }

        private void LocalClickEventHandler(object sender, RoutedEventArgs e)
        {
            // The buttons' commands do the work; the username box gets the focus for the next device.
            UserBox.Focus();
        }
    }
}
