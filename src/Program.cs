using System;
using System.Windows.Forms;

namespace SentinelTrigger
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            // The restart companion is this same program started with --heartbeat; it has no UI.
            if (args.Length > 0 && args[0] == "--heartbeat")
            {
                HeartbeatSupervisor.RunCompanion(args);
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            bool showSettings;
            AppSettings settings = LoadSettings(out showSettings, message =>
                MessageBox.Show(message, ProductBrand.Title, MessageBoxButtons.OK, MessageBoxIcon.Warning));
            bool dryRun = Array.IndexOf(args, "--dry-run") >= 0;
            bool recover = Array.IndexOf(args, "--recover") >= 0;
            // The context is disposed after the loop so the tray icon is removed here; Mono's
            // finalizer would otherwise block on it and keep the process alive.
            using (var context = new GuardContext(settings, dryRun, showSettings, recover))
                Application.Run(context);
        }

        /// <summary>
        /// A file that fails to load is reported and this run uses the defaults; the bad file
        /// stays until the user saves. No file at all means a first run, which opens Settings.
        /// </summary>
        internal static AppSettings LoadSettings(out bool firstRun, Action<string> report)
        {
            firstRun = false;
            try
            {
                AppSettings settings = SettingsStore.Load();
                firstRun = settings == null;
                if (settings != null) return settings;
            }
            catch (Exception ex)
            {
                report(ex.Message);
            }
            return new AppSettings();
        }
    }
}
