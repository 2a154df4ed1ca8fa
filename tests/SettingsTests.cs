/*
 * Runs the settings dialog and SettingsCommit against the real settings file and the current
 * user's Run key in the registry.
 */
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace SentinelTrigger.Tests
{
    public sealed class SettingsTests
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        // Save in the dialog as the program builds it: the edit reaches settings.json and the
        // dialog confirms it.
        [Fact]
        public void SaveWritesTheSettingsFileAndSaysSo()
        {
            using (var form = new SettingsForm(new AppSettings()))
            {
                form.Show();
                ((NumericUpDown)form.Controls.Find("historyLimit", true)[0]).Value = 1200;
                ((Button)form.Controls.Find("saveButton", true)[0]).PerformClick();

                // Reading the value back through SettingsStore.Load checks the saved file, not
                // just the form's copy.
                Assert.Equal(1200, SettingsStore.Load().HistoryLimit);
                Assert.Equal("Settings saved.", form.Controls.Find("settingsError", true)[0].Text);
            }
        }

        [Fact]
        public void StartWithWindowsWritesAndRemovesTheRunEntry()
        {
            try
            {
                // Turning StartWithWindows on stores the assembly path in quotes under the product
                // title, so a path that contains spaces stays one command.
                SettingsCommit.Save(new AppSettings { StartWithWindows = true });
                using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKey))
                    Assert.Equal("\"" + typeof(SettingsCommit).Assembly.Location + "\"",
                        run.GetValue(ProductBrand.Title));

                SettingsCommit.Save(new AppSettings { StartWithWindows = false });
                using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKey))
                    Assert.Null(run.GetValue(ProductBrand.Title));
            }
            finally
            {
                // The key is opened writable. The null check covers a missing key, and DeleteValue
                // with false does not throw when the value is absent, so cleanup runs after any
                // failure.
                using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKey, true))
                    run?.DeleteValue(ProductBrand.Title, false);
            }
        }
    }
}
