using System;
using System.Runtime.Serialization;

namespace SentinelTrigger
{
    // What ActivateAsync and DeactivateAsync send to the product service.
    [DataContract]
    internal sealed class ActivationRequest
    {
        [DataMember] public string Email;
        [DataMember] public string Code;
        [DataMember] public string DeviceId;
        [DataMember] public string ExpectedLicenseId;
    }

    [DataContract]
    internal sealed class ReleaseResult
    {
        [DataMember] public bool Ok;
        [DataMember] public string LicenseId;
    }

    // The receipt is kept as the exact bytes the service signed, so the signature still checks
    // after a round trip through the store, whatever a serializer would reorder.
    [DataContract]
    internal sealed class SignedLicense
    {
        [DataMember] public byte[] Receipt;
        [DataMember] public byte[] Signature;
    }

    [DataContract]
    internal sealed class LicenseReceipt
    {
        [DataMember] public string LicenseId;
        [DataMember] public string Email;
        [DataMember] public string DeviceId;
        [DataMember] public DateTime IssuedUtc;
    }
}
