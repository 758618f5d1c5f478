/*
 * Keeps one application-wide radio player and releases it when the application exits.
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
