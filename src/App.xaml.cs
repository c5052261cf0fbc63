/*
 * Drives the application's session lifecycle: it sets up warning handling and logging on
 * construction, reports a session start and opens the main window with the event hub service, then
 * reports a normal session end on exit.
 */
using System.Reflection;
using System.Windows;

using Lleap.EventHub.Handler.Services.LleapEventHubHandler;

using Zalrevel.Events.Models.Common;
using Zalrevel.Events.Models.Enums;

using NetDataLib;

namespace DeviceConnectionManagement
{
    public partial class App : Application
    {
        public App()
        {
            ClientWarningManager.get().initialize(false);
            Log.Info("Starting DeviceConnectionManagement");
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // The returned task is not awaited, so the main window is created without waiting for
            // the start event to be sent.
            LleapEventHubHandlerService.Instance(Assembly.GetExecutingAssembly()).SendApplicationSessionStartEventAsync().ConfigureAwait(false);

            Current.MainWindow = new DeviceConnectionManagementWindow(LleapEventHubHandlerService.Instance(null));
            Current.MainWindow.Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Wait(3000) holds up shutdown for at most three seconds; base.OnExit runs even if the
            // end event has not finished sending.
            LleapEventHubHandlerService.Instance(null).SendApplicationSessionEndEventAsync(AppEndCause.NormalEnding, (Context) null).Wait(3000);
            base.OnExit(e);
        }
    }
}
