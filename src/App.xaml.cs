/*
 * Starts the launcher: keeps one application-wide radio player, started with the application, and
 * releases it when the application exits.
 */
using System.Windows;
using Microsoft.Win32;

namespace L2Launcher
{
    public class App : System.Windows.Application
    {
        public static L2Launcher.Services.RadioService? Radio { get; private set; }

        // True if launched with --radio-only
        public static bool RadioOnly { get; private set; }

        [STAThread]
        public static void Main()
        {
            new App().Run();
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            RadioOnly = e.Args.Contains("--radio-only");
            // The radio host lives on this application's dispatcher and listens on 127.0.0.1:9021.
            Radio = new L2Launcher.Services.RadioService(Dispatcher);
            Radio.Start();
        }

        public static void StopRadio()
        {
            Radio?.Dispose();
            // Clearing the reference makes repeated calls harmless, since the null-conditional
            // then skips Dispose.
            Radio = null;
        }

        protected override void OnExit(System.Windows.ExitEventArgs e)
        {
            StopRadio();
            base.OnExit(e);
        }
    }
}
