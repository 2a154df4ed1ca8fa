/*
 * Sends one HTTPS request per call, a POST with a JSON body or a GET when the body is null,
 * through a new client that refuses redirects. A failure status becomes a user-facing message, and
 * 409 Conflict gets its own text. On success the body stream goes to ReadBoundedAsync, which
 * enforces the caller's byte limit and disposes the stream if cancellation fires during reading.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace SentinelTrigger
{
    internal sealed class ProductTransport : IProductTransport
    {
        public async Task<byte[]> SendAsync(Uri address, byte[] body, int maximumBytes, CancellationToken cancellation)
        {
            // This scheme check stands on its own and does not depend on how the caller built the
            // address.
            if (address.Scheme != Uri.UriSchemeHttps) throw new InvalidOperationException("A secure product service URL is required.");
            using (var handler = new HttpClientHandler())
            {
                // The expected service has no redirects, so they are refused.
                handler.AllowAutoRedirect = false;
                using (var client = new HttpClient(handler))
                {
                    // The caller's token can end the request sooner than this.
                    client.Timeout = TimeSpan.FromSeconds(10);
                    using (var request = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, address))
                    {
                        if (body != null)
                        {
                            request.Content = new ByteArrayContent(body);
                            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                        }
                        // Only the headers are awaited here; the body is read with a size bound.
                        using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation).ConfigureAwait(false))
                        {
                            // The status is checked before any body bytes are read.
                            if (!response.IsSuccessStatusCode)
                                throw new InvalidOperationException(response.StatusCode == HttpStatusCode.Conflict
                                    ? "This code has no available computer slots. Release an existing activation or contact support."
                                    : "The service could not complete this request. Check your purchasing email and code, then try again.");
                            using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                                return await ReadBoundedAsync(stream, maximumBytes, cancellation).ConfigureAwait(false);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads 2048 bytes at a time and throws as soon as the running total would pass the limit.
        /// With a limit of 32768, sixteen full reads reach exactly 32768 and are allowed; one more
        /// byte makes 32769 and throws.
        /// </summary>
        internal static async Task<byte[]> ReadBoundedAsync(Stream stream, int maximumBytes, CancellationToken cancellation)
        {
            // Disposing the stream on cancellation ends a pending read even if that read does not
            // watch the token. Errors from disposal are ignored.
            using (var registration = cancellation.Register(delegate
            {
                try { stream.Dispose(); }
                catch (Exception) { }
            }))
            {
                try
                {
                    using (var output = new MemoryStream())
                    {
                        var buffer = new byte[2048];
                        int read;
                        while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, cancellation).ConfigureAwait(false)) != 0)
                        {
                            cancellation.ThrowIfCancellationRequested();
                            if (output.Length + read > maximumBytes) throw new InvalidDataException("The service response is too large.");
                            output.Write(buffer, 0, read);
                        }
                        // Catches cancellation that arrives after the final zero-length read.
                        cancellation.ThrowIfCancellationRequested();
                        return output.ToArray();
                    }
                }
                catch (Exception)
                {
                    // Once the token is cancelled, any failure, including one from the disposed
                    // stream, is reported as a cancellation. Otherwise the original exception is
                    // rethrown.
                    cancellation.ThrowIfCancellationRequested();
                    throw;
                }
            }
        }
    }
}
