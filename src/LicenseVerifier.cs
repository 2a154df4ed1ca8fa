using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace SentinelTrigger
{
    /// <summary>
    /// Checks a signed receipt against the build's public key, then checks its fields against this
    /// computer, email and clock.
    /// </summary>
    internal static class LicenseVerifier
    {
        // One address: a single @ with a name before it and a dotted domain after it, no spaces.
        internal static string NormalizeEmail(string email)
        {
            var normalized = (email ?? "").Trim().ToLowerInvariant();
            int at = normalized.IndexOf('@');
            var domain = at < 0 ? "" : normalized.Substring(at + 1);
            if (normalized.Length > 254 || at < 1 || domain.IndexOf('@') >= 0 ||
                domain.IndexOf('.') < 1 || domain.EndsWith(".") || domain.Contains("..") ||
                normalized.Any(c => Char.IsWhiteSpace(c) || Char.IsControl(c)))
                throw new ArgumentException("Enter the email address you used for the purchase.");
            return normalized;
        }

        // The form LicenseDevice.Get makes: 32 lower-case hexadecimal digits.
        internal static bool IsDeviceId(string deviceId)
        {
            return deviceId != null && deviceId.Length == 32 && deviceId.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'));
        }

        internal static LicenseReceipt Verify(SignedLicense signed, string publicKeyXml, string email, string deviceId, DateTime nowUtc)
        {
            if (String.IsNullOrWhiteSpace(publicKeyXml)) throw new InvalidDataException("This build has no activation configuration.");
            if (signed == null || signed.Receipt == null || signed.Signature == null) throw new InvalidDataException("The activation receipt is incomplete.");
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(publicKeyXml);
                if (!rsa.VerifyData(signed.Receipt, signed.Signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    throw new InvalidDataException("The activation receipt is not signed by the product service.");
            }
            // Only signed bytes are parsed, so nothing below reads data the service did not issue.
            var receipt = LicenseJson.Read<LicenseReceipt>(signed.Receipt);
            if (String.IsNullOrEmpty(receipt.LicenseId) || String.IsNullOrEmpty(receipt.Email)) throw new InvalidDataException("The activation receipt is incomplete.");
            // An exact, case-sensitive match. A null deviceId matches only a receipt that carries
            // none.
            if (receipt.DeviceId != deviceId) throw new InvalidDataException("The activation belongs to another computer.");
            // A null email skips the email check, so only the device binds the receipt.
            if (email != null && receipt.Email != email) throw new InvalidDataException("The activation belongs to another email address.");
            // A receipt time of unspecified kind is read as local time here. nowUtc must be UTC
            // for the comparison to hold.
            if (receipt.IssuedUtc.ToUniversalTime() > nowUtc) throw new InvalidDataException("The activation is dated in the future. Check this computer's clock.");
            return receipt;
        }
    }
}
