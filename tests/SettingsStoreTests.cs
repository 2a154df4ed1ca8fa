/*
 * Tests SettingsStore.LoadFrom and SaveTo in a unique temporary folder that the constructor
 * creates and Dispose deletes. xUnit builds and disposes an instance around each test, so every
 * test starts with an empty folder.
 */
using System;
using System.IO;
using Xunit;

namespace SentinelTrigger.Tests
{
    public sealed class SettingsStoreTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "sentinel-settings-" + Guid.NewGuid().ToString("N"));
        private readonly string path;

        public SettingsStoreTests()
        {
            Directory.CreateDirectory(folder);
            path = Path.Combine(folder, "settings.json");
        }

        public void Dispose() { Directory.Delete(folder, true); }

        [Fact]
        public void FilesOver64KiBAreRefusedBeforeParsing()
        {
            // 65536 ASCII characters make exactly 64 KiB, and the padding spaces are JSON
            // whitespace, so the file still parses. One character more is refused with the size
            // message.
            File.WriteAllText(path, "{\"IdleTimeoutMinutes\":7}".PadRight(65536));
            Assert.Equal(7, SettingsStore.LoadFrom(path).IdleTimeoutMinutes);

            File.WriteAllText(path, "{\"IdleTimeoutMinutes\":7}".PadRight(65537));
            Assert.Equal("Settings file is too large.",
                         Assert.Throws<InvalidDataException>(() => SettingsStore.LoadFrom(path)).Message);
        }

        [Fact]
        public void AFileThatFailsValidationIsRejectedWhole()
        {
            // A current-schema file keeps a LockWindows locked rule as written, and Validate refuses it.
            File.WriteAllText(path, "{\"SchemaVersion\":3,\"IdleTimeoutMinutes\":7,\"LockedUsbArrivalResponse\":0}");
            // Validate's message becomes the exception text, and because LoadFrom throws, no
            // partly loaded settings are returned.
            Assert.Equal("Select a valid locked-session response for USB device connected.",
                         Assert.Throws<InvalidDataException>(() => SettingsStore.LoadFrom(path)).Message);

            // JSON null yields no object, and it is reported as an empty file.
            File.WriteAllText(path, "null");
            Assert.Equal("Settings file is empty.",
                         Assert.Throws<InvalidDataException>(() => SettingsStore.LoadFrom(path)).Message);
        }

        [Fact]
        public void SaveReplacesTheFileWholeAndLeavesNoTemporaryFile()
        {
            SettingsStore.SaveTo(new AppSettings { IdleTimeoutMinutes = 7 }, path);
            SettingsStore.SaveTo(new AppSettings { IdleTimeoutMinutes = 8 }, path);
            // HistoryLimit 1 fails validation before the file is written, so the next load still
            // reads 8.
            Assert.Throws<InvalidDataException>(() => SettingsStore.SaveTo(new AppSettings { HistoryLimit = 1 }, path));
            Assert.Equal(8, SettingsStore.LoadFrom(path).IdleTimeoutMinutes);
            // Only the settings file remains, so each save left no temporary file behind.
            Assert.Equal(new[] { path }, Directory.GetFiles(folder));

            // A swap that fails (the target is a folder) still removes the written temporary file.
            string blocked = Path.Combine(folder, "blocked");
            Directory.CreateDirectory(blocked);
            // GetFiles lists files only, so the blocked folder itself does not appear in the
            // result.
            Assert.ThrowsAny<IOException>(() => SettingsStore.SaveTo(new AppSettings(), blocked));
            Assert.Equal(new[] { path }, Directory.GetFiles(folder));
        }
    }
}
