/*
 * Reads and writes the settings as JSON in the user's local application data folder, validating on
 * both paths so only settings that pass Validate are returned or written. Loading lets the
 * AppSettings serializer callbacks apply defaults and migration before validation, and saving
 * writes a temporary file before swapping it into place.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;

namespace SentinelTrigger
{
    // Settings are local per-user configuration and contain no secrets or
    // credentials.
    internal static class SettingsStore
    {
        public static string FilePath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "SentinelTrigger", "settings.json");
            }
        }

        public static AppSettings Load() { return LoadFrom(FilePath); }

        /// <summary>
        /// Returns null only when the file is absent; an oversize file, a null result or a Validate
        /// failure throws InvalidDataException, and serializer errors propagate unchanged.
        /// </summary>
        internal static AppSettings LoadFrom(string path)
        {
            if (!File.Exists(path)) return null;
            FileInfo file = new FileInfo(path);
            // The 65536-byte size limit is checked before any parsing.
            if (file.Length > 65536L)
            {
                throw new InvalidDataException("Settings file is too large.");
            }
            DataContractJsonSerializer serializer =
                new DataContractJsonSerializer(typeof(AppSettings));
            AppSettings settings;
            using (FileStream stream = File.OpenRead(path))
            {
                settings = serializer.ReadObject(stream) as AppSettings;
            }
            if (settings == null || settings.Validate() != null)
            {
                throw new InvalidDataException(settings == null ? "Settings file is empty." :
                    settings.Validate());
            }
            return settings;
        }

        public static void Save(AppSettings settings) { SaveTo(settings, FilePath); }

        internal static void SaveTo(AppSettings settings, string path)
        {
            string error = settings.Validate();
            if (error != null) throw new InvalidDataException(error);
            string directory = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(directory);
            // The temporary name sits next to the target and carries a fresh GUID, so concurrent
            // saves get distinct names, and CreateNew fails rather than overwrite an existing
            // file.
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            DataContractJsonSerializer serializer =
                new DataContractJsonSerializer(typeof(AppSettings));
            try
            {
                using (FileStream stream = new FileStream(temp, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None))
                {
                    serializer.WriteObject(stream, settings);
                    // Flush(true) asks the operating system to write the data through to disk
                    // before the file is swapped in.
                    stream.Flush(true);
                }
                // Replace swaps out an existing file with no backup; Move is used when there is no
                // file yet, since Replace needs the target to exist.
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
            }
            finally
            {
                // After a successful swap the temp file no longer exists, so this deletes it only
                // when writing or swapping failed.
                if (File.Exists(temp)) File.Delete(temp);
            }
        }
    }
}
