/*
 * Tests licensing without a network. LicenseService sends requests through a FakeTransport that
 * answers with receipts signed by the test key. It saves accepted receipts in a
 * ProtectedLicenseStore in a scratch folder, and a new service instance reloads them.
 * LicenseVerifier's email, device-id and receipt checks are tested directly, and UpdateWatcher's
 * version check runs on the same transport.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SentinelTrigger.Tests
{
    public sealed class LicenseTests
    {
        private const string Api = "https://localhost/api/";
        // This key pair exists only inside the tests: the program's build has no key.
        private static readonly RSACryptoServiceProvider Signer = new RSACryptoServiceProvider(2048);
        /// <summary>
        /// ToXmlString(false) exports only the public parameters, which is the key form the
        /// services receive.
        /// </summary>
        private static readonly string PublicKey = Signer.ToXmlString(false);

        /// <summary>
        /// Keeps the last address and body and yields once so the task completes asynchronously.
        /// The answer delegate either returns the reply bytes or throws, which is how a refusal is
        /// produced. The size limit and cancellation token are not used.
        /// </summary>
        private sealed class FakeTransport : IProductTransport
        {
            private readonly Func<Uri, byte[]> answer;
            internal Uri Address;
            internal byte[] Body;

            internal FakeTransport(Func<Uri, byte[]> answer) { this.answer = answer; }

            public async Task<byte[]> SendAsync(Uri address, byte[] body, int maximumBytes, CancellationToken cancellation)
            {
                Address = address;
                Body = body;
                await Task.Yield();
                return answer(address);
            }
        }

        /// <summary>
        /// Serializes the receipt to bytes and signs those exact bytes with SHA-256 and PKCS#1 v1.5
        /// padding. A test can pass another key, and editing the bytes afterwards breaks the
        /// signature.
        /// </summary>
        private static SignedLicense Sign(string email, string deviceId, DateTime issuedUtc, RSA key = null)
        {
            var receipt = LicenseJson.Write(new LicenseReceipt { LicenseId = "L-1", Email = email, DeviceId = deviceId, IssuedUtc = issuedUtc });
            return new SignedLicense { Receipt = receipt, Signature = (key ?? Signer).SignData(receipt, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1) };
        }

        /// <summary>
        /// Returns a unique path without creating the folder.
        /// </summary>
        private static string ScratchFolder()
        {
            return Path.Combine(Path.GetTempPath(), "sentinel-license-" + Guid.NewGuid().ToString("N"));
        }

        [Fact]
        public async Task ActivationSavesAVerifiedReceiptForTheNextStartAndReleaseClearsIt()
        {
            var dir = ScratchFolder();
            var device = LicenseDevice.Get(dir);
            // The same folder yields the same device id on a second call.
            Assert.Equal(device, LicenseDevice.Get(dir));
            var store = new ProtectedLicenseStore(Path.Combine(dir, "activation.dat"));
            var transport = new FakeTransport(address => address.AbsolutePath.EndsWith("/activate")
                ? LicenseJson.Write(Sign("buyer@example.com", device, DateTime.UtcNow))
                : LicenseJson.Write(new ReleaseResult { Ok = true, LicenseId = "L-1" }));
            var service = new LicenseService(false, Api, PublicKey, device, store, transport);

            // The email and code arrive with spaces and capitals; the request carries the email
            // trimmed and lowercased and the code trimmed.
            await service.ActivateAsync("  Buyer@Example.COM ", " CODE-1234-5678 ", CancellationToken.None);

            Assert.Equal(new Uri(Api + "activate"), transport.Address);
            var sent = LicenseJson.Read<ActivationRequest>(transport.Body);
            Assert.Equal("buyer@example.com", sent.Email);
            Assert.Equal("CODE-1234-5678", sent.Code);
            Assert.Equal(device, sent.DeviceId);
            Assert.True(service.CanRunRealActions);
            // A new service over the same store loads the saved receipt when constructed, with no
            // error and the activated email.
            var restarted = new LicenseService(false, Api, PublicKey, device, store, transport);
            Assert.Null(restarted.Error);
            Assert.Equal("buyer@example.com", restarted.Email);

            await restarted.DeactivateAsync("buyer@example.com", "CODE-1234-5678", CancellationToken.None);
            // Deactivation sends the license id taken from the saved receipt, and afterwards the
            // store holds nothing.
            Assert.Equal("L-1", LicenseJson.Read<ActivationRequest>(transport.Body).ExpectedLicenseId);
            Assert.False(restarted.CanRunRealActions);
            Assert.Null(store.Load());
        }

        [Fact]
        public async Task RefusedOrUnverifiedActivationLeavesTheComputerUnactivated()
        {
            var dir = ScratchFolder();
            var device = LicenseDevice.Get(dir);
            var store = new ProtectedLicenseStore(Path.Combine(dir, "activation.dat"));
            const string refusal = "The service could not complete this request. Check your purchasing email and code, then try again.";
            var refusing = new LicenseService(false, Api, PublicKey, device, store,
                new FakeTransport(address => throw new InvalidOperationException(refusal)));
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => refusing.ActivateAsync("buyer@example.com", "CODE-1234", CancellationToken.None));
            // The transport's error message reaches the caller unchanged, and the service is no
            // longer busy.
            Assert.Equal(refusal, error.Message);
            Assert.False(refusing.IsBusy);
            Assert.False(refusing.CanRunRealActions);
            error = await Assert.ThrowsAsync<InvalidOperationException>(() => refusing.DeactivateAsync("buyer@example.com", "CODE-1234", CancellationToken.None));
            // With no activation saved, deactivation is refused with its own message rather than
            // the transport's.
            Assert.Equal("Use the email for the activation on this computer.", error.Message);

            // A receipt for another computer is refused before it is saved.
            var otherDevice = new LicenseService(false, Api, PublicKey, device, store,
                new FakeTransport(address => LicenseJson.Write(Sign("buyer@example.com", new string('a', 32), DateTime.UtcNow))));
            // The receipt is validly signed but names a different 32-character device id, so it is
            // refused and nothing is saved.
            await Assert.ThrowsAsync<InvalidDataException>(() => otherDevice.ActivateAsync("buyer@example.com", "CODE-1234", CancellationToken.None));
            Assert.False(otherDevice.CanRunRealActions);
            Assert.Null(store.Load());

            // A build without a public key verifies nothing, whatever the service answers.
            var unconfigured = new LicenseService(false, Api, "", device, store,
                new FakeTransport(address => LicenseJson.Write(Sign("buyer@example.com", device, DateTime.UtcNow))));
            // An empty public key is reported at construction, and activation then fails
            // verification.
            Assert.Contains("no activation configuration", unconfigured.Error);
            await Assert.ThrowsAsync<InvalidDataException>(() => unconfigured.ActivateAsync("buyer@example.com", "CODE-1234", CancellationToken.None));
            Assert.False(unconfigured.CanRunRealActions);
            Assert.Null(store.Load());
        }

        [Fact]
        public void EmailsAreNormalizedAndOnlyTheDeviceFormIsADeviceId()
        {
            // Surrounding whitespace, a tab included, is trimmed and the address is lowercased.
            // The rejected forms below cover missing parts, empty labels, a second @ and inner
            // spaces.
            Assert.Equal("a.b@mail.example.com", LicenseVerifier.NormalizeEmail("\tA.B@Mail.Example.com "));
            foreach (var bad in new[] { null, "", "   ", "buyer", "@example.com", "buyer@", "buyer@example", "buyer@.com",
                                        "buyer@example.", "buyer@exa..mple.com", "a@b@example.com", "bu yer@example.com" })
                Assert.Throws<ArgumentException>(() => LicenseVerifier.NormalizeEmail(bad));

            Assert.True(LicenseVerifier.IsDeviceId(LicenseDevice.Get(ScratchFolder())));
            // The rejected ids cover 31 or 33 characters, capital letters, a letter past f and a
            // leading space.
            foreach (var bad in new[] { null, "", new string('a', 31), new string('a', 33), new string('A', 32), new string('g', 32), " " + new string('a', 31) })
                Assert.False(LicenseVerifier.IsDeviceId(bad));
        }

        [Fact]
        public void VerifyAcceptsOnlyASignedReceiptForThisDeviceAndEmailIssuedByNow()
        {
            var device = new string('0', 32);
            var now = DateTime.UtcNow;
            // A receipt signed with the test key for this device and email, issued now, verifies
            // and returns its license id.
            Assert.Equal("L-1", LicenseVerifier.Verify(Sign("buyer@example.com", device, now), PublicKey, "buyer@example.com", device, now).LicenseId);

            var tampered = Sign("buyer@example.com", device, now);
            tampered.Receipt = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(tampered.Receipt).Replace("buyer@", "other@"));
            using (var otherKey = new RSACryptoServiceProvider(2048))
            {
                // Each of these must fail: edited receipt bytes, a signature from another key,
                // another device, another email, and an issue time an hour after now.
                var rejected = new[]
                {
                    tampered,
                    Sign("buyer@example.com", device, now, otherKey),
                    Sign("buyer@example.com", new string('1', 32), now),
                    Sign("other@example.com", device, now),
                    Sign("buyer@example.com", device, now.AddHours(1)),
                };
                foreach (var signed in rejected)
                    Assert.Throws<InvalidDataException>(() => LicenseVerifier.Verify(signed, PublicKey, "buyer@example.com", device, now));
            }
        }

        [Fact]
        public async Task UpdateCheckReturnsTheLinkOnlyForANewerVersion()
        {
            var origin = new Uri("https://localhost/");
            FakeTransport transport = null;
            Func<string, Task<Uri>> check = document =>
            {
                transport = new FakeTransport(address => Encoding.UTF8.GetBytes(document));
                // Each check builds a fresh transport that answers with the given document, so
                // transport refers to the most recent request.
                return new UpdateWatcher(transport).CheckAsync(true, origin, "2.0.0", CancellationToken.None);
            };

            var link = await check("{\"version\":\"2.1.0\",\"download\":\"https://localhost/download\"}");
            Assert.Equal(new Uri("https://localhost/download"), link);
            // The version file is fetched from version.json under the origin, with no request
            // body.
            Assert.Equal(new Uri("https://localhost/version.json"), transport.Address);
            Assert.Null(transport.Body);
            // A false first argument gives no link, even though the document offers a newer
            // version.
            Assert.Null(await new UpdateWatcher(transport).CheckAsync(false, origin, "2.0.0", CancellationToken.None));
            // An older version, an http download link, unreadable JSON and a transport exception
            // each give null rather than an error.
            Assert.Null(await check("{\"version\":\"1.9.9\",\"download\":\"https://localhost/download\"}"));
            Assert.Null(await check("{\"version\":\"2.1.0\",\"download\":\"http://localhost/download\"}"));
            Assert.Null(await check("not json"));
            Assert.Null(await new UpdateWatcher(new FakeTransport(address => throw new InvalidOperationException()))
                .CheckAsync(true, origin, "2.0.0", CancellationToken.None));
        }
    }
}
