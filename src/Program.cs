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
            AppSettings settings = null;
            bool showSettings = false;
            try
            {
                settings = SettingsStore.Load();
                // No settings file yet: this is the first run, so Settings opens at start.
                showSettings = settings == null;
            }
            catch (Exception ex)
            {
                // The bad file is left in place until the user saves; this run uses the defaults.
                MessageBox.Show(ex.Message, ProductBrand.Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            bool dryRun = Array.IndexOf(args, "--dry-run") >= 0;
            bool recover = Array.IndexOf(args, "--recover") >= 0;
            Application.Run(new GuardContext(settings ?? new AppSettings(), dryRun, showSettings, recover));
        }
    }
}
