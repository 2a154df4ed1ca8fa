/*
 * Keeps this computer's activation state: a verified receipt loaded from a local store when the
 * service is built, plus activate and deactivate calls to the product service that replace or
 * clear it. Current builds one shared instance from the settings folder, the build's activation
 * configuration and a device identity read from that folder. ActivateAsync and DeactivateAsync
 * share the receipt, Error and a busy flag. Each one claims the flag, sends a request through the
 * transport, checks the reply, checks for cancellation, then saves to or clears the store before
 * changing the receipt in memory.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace SentinelTrigger
{
    internal sealed class LicenseService
    {
        private static LicenseService current;
        private readonly ILicenseStore store;
        private readonly IProductTransport transport;
        private readonly string publicKey;
        private readonly Uri api;
        /// <summary>
        /// Null means not activated. Preview instances never load one, because the constructor
        /// returns before reading the store.
        /// </summary>
        private LicenseReceipt receipt;
        /// <summary>
        /// 0 when idle and 1 while an activate or deactivate call runs; Interlocked changes it and
        /// IsBusy reads it.
        /// </summary>
        private int mutationActive;

        internal bool IsBusy { get { return Volatile.Read(ref mutationActive) != 0; } }
        internal bool IsPreview { get; private set; }
        internal string DeviceId { get; private set; }
        internal string Error { get; private set; }
        internal bool CanRunRealActions { get { return !IsPreview && receipt != null; } }
        internal string Email { get { return receipt == null ? "" : receipt.Email; } }
        internal string Status
        {
            get
            {
                if (IsPreview) return "Preview — no Windows lock, shutdown, or restart actions.";
                return receipt != null ? "Activated for " + receipt.Email + ". Works offline." : "Activation required for monitoring with real system actions.";
            }
        }
        /// <summary>
        /// Keeps only the scheme, host and port of the API base and drops its path.
        /// </summary>
        internal Uri SiteOrigin { get { return api == null ? null : new Uri(api.GetLeftPart(UriPartial.Authority) + "/"); } }

        internal static LicenseService Current
        {
            get
            {
                if (current == null)
                {
                    // The device identity and activation.dat both live in the folder of the
                    // settings file.
                    var dir = System.IO.Path.GetDirectoryName(SettingsStore.FilePath);
                    string deviceId = null;
                    string identityError = null;
                    // A failed identity read does not stop construction. The service is still
                    // built with a null device id.
                    try { deviceId = LicenseDevice.Get(dir); }
                    catch (Exception ex) { identityError = "Local activation identity could not be read: " + ex.Message; }
                    current = new LicenseService(
                        false,
                        LicenseBuildConfig.ApiBaseUrl,
                        LicenseBuildConfig.PublicKeyXml,
                        deviceId,
                        new ProtectedLicenseStore(System.IO.Path.Combine(dir, "activation.dat")),
                        new ProductTransport());
                    // Set after construction, so this message replaces any verification error the
                    // constructor stored.
                    if (identityError != null) current.Error = identityError;
                }
                return current;
            }
        }

        internal LicenseService(bool preview, string apiBase, string publicKey, string deviceId, ILicenseStore store, IProductTransport transport)
        {
            IsPreview = preview;
            this.publicKey = publicKey;
            DeviceId = deviceId;
            this.store = store;
            this.transport = transport;
            // Only an absolute HTTPS address without user information is accepted.
            Uri candidate;
            if (Uri.TryCreate(apiBase, UriKind.Absolute, out candidate) && candidate.Scheme == Uri.UriSchemeHttps && String.IsNullOrEmpty(candidate.UserInfo))
                api = new Uri(candidate.AbsoluteUri.TrimEnd('/') + "/");
            if (preview) return;
            try
            {
                // Missing configuration or a failed verification only sets Error and leaves the
                // receipt null. The service object is still returned.
                if (api == null || String.IsNullOrWhiteSpace(publicKey)) throw new InvalidDataException("This commercial build has no activation configuration.");
                var signed = store.Load();
                // Unlike ActivateAsync, no expected email is passed when checking the saved
                // record.
                if (signed != null) receipt = LicenseVerifier.Verify(signed, publicKey, null, deviceId, DateTime.UtcNow);
            }
            catch (Exception ex) { Error = "Saved activation could not be verified: " + ex.Message; }
        }

        // Only one activation request runs at a time.
        internal async Task ActivateAsync(string email, string code, CancellationToken cancellation)
        {
            // Called before the try so that a rejected second call cannot reach the finally and
            // clear the flag held by the call already running.
            BeginMutation();
            try
            {
                var request = Request(email, code);
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
                {
                    // A 12-second deadline is linked to the caller's token; the transport also
                    // applies its own 10-second client timeout.
                    timeout.CancelAfter(TimeSpan.FromSeconds(12));
                    var raw = await transport.SendAsync(new Uri(api, "activate"), LicenseJson.Write(request), 32768, timeout.Token).ConfigureAwait(false);
                    var signed = LicenseJson.Read<SignedLicense>(raw);
                    var verified = LicenseVerifier.Verify(signed, publicKey, request.Email, DeviceId, DateTime.UtcNow);
                    // If the deadline or caller cancelled during the steps above, nothing is saved
                    // and the old receipt stays.
                    timeout.Token.ThrowIfCancellationRequested();
                    // Saving comes before the in-memory update, so a failed save leaves the
                    // previous receipt in place.
                    store.Save(signed);
                    receipt = verified;
                    Error = null;
                }
            }
            finally { Interlocked.Exchange(ref mutationActive, 0); }
        }

        internal async Task DeactivateAsync(string email, string code, CancellationToken cancellation)
        {
            BeginMutation();
            try
            {
                var request = Request(email, code);
                // The request's normalized email must equal the stored receipt's email exactly.
                if (receipt == null || request.Email != receipt.Email) throw new InvalidOperationException("Use the email for the activation on this computer.");
                // The reply must name this same license id, or nothing is cleared.
                request.ExpectedLicenseId = receipt.LicenseId;
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
                {
                    timeout.CancelAfter(TimeSpan.FromSeconds(12));
                    var raw = await transport.SendAsync(new Uri(api, "deactivate"), LicenseJson.Write(request), 32768, timeout.Token).ConfigureAwait(false);
                    var result = LicenseJson.Read<ReleaseResult>(raw);
                    if (!result.Ok || result.LicenseId != request.ExpectedLicenseId) throw new InvalidOperationException("The service did not release the activation saved on this computer.");
                    timeout.Token.ThrowIfCancellationRequested();
                    // If clearing the store throws, the receipt in memory is kept.
                    store.Clear();
                    receipt = null;
                    Error = null;
                }
            }
            finally { Interlocked.Exchange(ref mutationActive, 0); }
        }

        private void BeginMutation()
        {
            // Atomically moves the flag from 0 to 1; if it was already 1, the call fails without
            // changing it.
            if (Interlocked.CompareExchange(ref mutationActive, 1, 0) != 0) throw new InvalidOperationException("Another activation request is already in progress.");
        }

        private ActivationRequest Request(string email, string code)
        {
            if (IsPreview || api == null || !LicenseVerifier.IsDeviceId(DeviceId)) throw new InvalidOperationException("Activation is unavailable in this preview or unconfigured build.");
            var normalizedCode = (code ?? "").Trim();
            // The trimmed code must be 8 to 128 characters long. For example, " ABCD-1234 " trims
            // to 9 characters and passes, while a null code becomes empty and fails.
            if (normalizedCode.Length < 8 || normalizedCode.Length > 128) throw new ArgumentException("Enter the activation code from your purchase.");
            return new ActivationRequest { Email = LicenseVerifier.NormalizeEmail(email), Code = normalizedCode, DeviceId = DeviceId };
        }
    }
}
