using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SentinelTrigger
{
    // The activation identity is random rather than read from hardware, so it says nothing about
    // the computer; it lives beside the settings and stays until that folder is removed.
    internal static class LicenseDevice
    {
        internal static string Get(string dir)
        {
            var path = Path.Combine(dir, "device-id");
            if (!File.Exists(path))
            {
                Directory.CreateDirectory(dir);
                var bytes = new byte[16];
                using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
                var created = BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
                try
                {
                    // CreateNew lets only one of two instances starting together write the
                    // identity; the other reads it below.
                    using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        var data = Encoding.ASCII.GetBytes(created);
                        stream.Write(data, 0, data.Length);
                        stream.Flush(true);
                    }
                    return created;
                }
                catch (IOException) when (File.Exists(path)) { }
            }
            var id = File.ReadAllText(path).Trim();
            // A damaged identity is reported, not replaced: a new one would orphan the activation.
            if (!LicenseVerifier.IsDeviceId(id)) throw new InvalidDataException("The identity file " + path + " is damaged.");
            return id;
        }
    }
}
