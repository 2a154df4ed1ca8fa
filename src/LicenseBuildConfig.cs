using System.Reflection;

namespace SentinelTrigger
{
    // The service address and the receipt-signing public key come from the build (the csproj's
    // LicenseApiBaseUrl and LicensePublicKeyXml properties, empty by default), never from code.
    internal static class LicenseBuildConfig
    {
        internal static string ApiBaseUrl { get { return Metadata("LicenseApiBaseUrl"); } }
        internal static string PublicKeyXml { get { return Metadata("LicensePublicKeyXml"); } }

        private static string Metadata(string key)
        {
            foreach (AssemblyMetadataAttribute attribute in typeof(LicenseBuildConfig).Assembly.GetCustomAttributes(typeof(AssemblyMetadataAttribute), false))
                if (attribute.Key == key) return attribute.Value ?? "";
            return "";
        }
    }
}
