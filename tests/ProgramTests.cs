/*
 * Checks Program.LoadSettings on a missing settings file and on a file whose SchemaVersion of 9 is
 * unsupported.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace SentinelTrigger.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void StartOpensSettingsOnFirstRunAndGoesOnWithDefaultsAfterABadFile()
        {
            var reports = new List<string>();
            if (File.Exists(SettingsStore.FilePath)) File.Delete(SettingsStore.FilePath);
            bool firstRun;
            // A missing file still gives settings, marks the first run and reports nothing.
            Assert.NotNull(Program.LoadSettings(out firstRun, reports.Add));
            Assert.True(firstRun);
            Assert.Empty(reports);

            Directory.CreateDirectory(Path.GetDirectoryName(SettingsStore.FilePath));
            File.WriteAllText(SettingsStore.FilePath, "{\"SchemaVersion\":9}");
            // An unsupported file is not a first run: defaults that pass Validate come back, and
            // exactly one report says why.
            AppSettings settings = Program.LoadSettings(out firstRun, reports.Add);
            Assert.False(firstRun);
            Assert.Null(settings.Validate());
            Assert.Equal(new[] { "Settings were created by an unsupported application version." }, reports);
            // The bad file stays until the user saves.
            Assert.Equal("{\"SchemaVersion\":9}", File.ReadAllText(SettingsStore.FilePath));
            // The file is removed so later tests start without a settings file.
            File.Delete(SettingsStore.FilePath);
        }
    }
}
