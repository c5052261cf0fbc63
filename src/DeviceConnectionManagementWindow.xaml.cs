using System.Windows.Data;
using Lleap.EventHub.Handler.Services.LleapEventHubHandler;

namespace DeviceConnectionManagement
{
    /// <summary>
    /// Interaction logic for DeviceConnectionManagementWindow.xaml
    /// </summary>
    public partial class DeviceConnectionManagementWindow : Lleap.Ui.Base.Bases.Windows.LleapBaseWindow
    {
        public DeviceConnectionManagementViewModel ViewModel
        {
            get;
            set;
        }

        public DeviceConnectionManagementWindow(LleapEventHubHandlerService lleapEventHubHandlerService) : base(lleapEventHubHandlerService)
        {
            InitializeComponent();
            ViewModel = new DeviceConnectionManagementViewModel(this, lleapEventHubHandlerService);
            // The view model locks each list while it reads or changes it, and adds to
            // DevicesConnected from worker threads, so each list is its own lock for the binding.
            BindingOperations.EnableCollectionSynchronization(ViewModel.DevicesDetected, ViewModel.DevicesDetected);
            BindingOperations.EnableCollectionSynchronization(ViewModel.DevicesConnected, ViewModel.DevicesConnected);
            ViewModel.CloseRequest += Close;
            DataContext = ViewModel;
        }
    }
}
