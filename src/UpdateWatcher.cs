using System;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace SentinelTrigger
{
    internal sealed class UpdateWatcher
    {
        private readonly IProductTransport transport;

        internal UpdateWatcher(IProductTransport transport) { this.transport = transport; }

        // The check is a courtesy at startup: every failure, cancellation included, reads as "no
        // update" so it never disturbs the tray.
        internal async Task<Uri> CheckAsync(bool enabled, Uri siteOrigin, string currentVersion, CancellationToken token)
        {
            if (!enabled || siteOrigin == null) return null;
            try
            {
                // A version and a link fit well within 4096 bytes; anything larger is not the document.
                var raw = await transport.SendAsync(new Uri(siteOrigin, "version.json"), null, 4096, token).ConfigureAwait(false);
                var document = LicenseJson.Read<VersionDocument>(raw);
                Version latest, current;
                Uri download;
                if (!Version.TryParse(document.Version, out latest) || !Version.TryParse(currentVersion, out current)) return null;
                // Only an https link is opened, the same rule the transport keeps for the service.
                if (!Uri.TryCreate(document.Download, UriKind.Absolute, out download) || download.Scheme != Uri.UriSchemeHttps) return null;
                return latest > current ? download : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        [DataContract]
        private sealed class VersionDocument
        {
            [DataMember(Name = "version")] public string Version { get; set; }
            [DataMember(Name = "download")] public string Download { get; set; }
        }
    }
}
