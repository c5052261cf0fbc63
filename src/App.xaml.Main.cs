using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media.Animation;

namespace DeviceConnectionManagement
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Application Entry Point.
        /// </summary>
        [System.STAThread]
        [System.Diagnostics.DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public static void Main() {

            System.Windows.SplashScreen splash = new SplashScreen("splash.png");
            splash.Show(true);

            DeviceConnectionManagement.App app = new DeviceConnectionManagement.App();
            app.Run();
        }
    }
}
