/*
 * Starts the WPF app: loads UI preferences, parses command-line flags, builds the main controller
 * for an optional video path, arms a snapshot when requested, and runs its window; any startup
 * exception shows an error box and exits with 1.
 */
using System;
using System.Windows;

namespace NitroMethod
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            UiPrefs.Load();
            var app = new Application();
            app.ShutdownMode = ShutdownMode.OnMainWindowClose;
            try
            {
                string snapBase = null, videoPath = null;
                bool run = false, licensed = false, trial = false;
                for (int i = 0; i < args.Length; i++)
                {
                    // --snapshot consumes the following argument; the first unrecognised argument
                    // becomes the video path, and later ones are ignored.
                    if (args[i] == "--snapshot" && i + 1 < args.Length) snapBase = args[++i];
                    else if (args[i] == "--run") run = true;
                    else if (args[i] == "--licensed") licensed = true;
                    else if (args[i] == "--trial") trial = true;
                    else if (videoPath == null) videoPath = args[i];
                }
                var ctrl = new MainController(videoPath);
                // The --run, --licensed and --trial flags only take effect together with
                // --snapshot.
                if (snapBase != null) ctrl.ArmSnapshot(snapBase, run, licensed, trial);
                return app.Run(ctrl.Window);
            }
            catch (Exception ex)
            {
                MessageBox.Show(L.T("appStartFail") + "\n\n" + ex.Message, "Nitro Method", MessageBoxButton.OK, MessageBoxImage.Error);
                return 1;
            }
        }
    }
}
