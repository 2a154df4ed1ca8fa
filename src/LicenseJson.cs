using System;
using System.IO;
using System.Runtime.Serialization.Json;

namespace SentinelTrigger
{
    internal static class LicenseJson
    {
        internal static byte[] Write<T>(T value)
        {
            using (var stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value);
                return stream.ToArray();
            }
        }

        // Every parse failure becomes one exception type, so callers report a bad answer from the
        // service or a damaged file without knowing the serializer's own exceptions.
        internal static T Read<T>(byte[] bytes) where T : class
        {
            T value = null;
            try
            {
                using (var stream = new MemoryStream(bytes))
                    value = new DataContractJsonSerializer(typeof(T)).ReadObject(stream) as T;
            }
            catch (Exception ex)
            {
                throw new InvalidDataException("The data is not a valid " + typeof(T).Name + ".", ex);
            }
            if (value == null) throw new InvalidDataException("The data is not a valid " + typeof(T).Name + ".");
            return value;
        }
    }
}
