using Microsoft.Win32;

namespace SentinelTrigger
{
    // What Settings' Save does: write the settings file, then make the per-user Run entry match
    // "Start with Windows".
    internal static class SettingsCommit
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        public static void Save(AppSettings settings)
        {
            SettingsStore.Save(settings);
            using (RegistryKey run = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                if (settings.StartWithWindows)
                    run.SetValue(ProductBrand.Title, "\"" + typeof(SettingsCommit).Assembly.Location + "\"");
                else
                    run.DeleteValue(ProductBrand.Title, false);
            }
        }
    }
}
