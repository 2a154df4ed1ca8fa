/*
 * Checks ProductTransport.ReadBoundedAsync exactly at its size bound and when a read that never
 * completes is cancelled.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SentinelTrigger.Tests
{
    public sealed class ProductTransportTests
    {
        // A body that never arrives and ignores the token, ending only when the stream is disposed.
        private sealed class StalledStream : MemoryStream
        {
            private readonly TaskCompletionSource<int> read = new TaskCompletionSource<int>();

            public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellation)
            {
                // The token is ignored and the task stays pending, so only ReadBoundedAsync's own
                // handling of cancellation can end the wait.
                return read.Task;
            }

            protected override void Dispose(bool disposing)
            {
                // TrySetException, unlike SetException, does not throw if Dispose runs a second
                // time.
                read.TrySetException(new ObjectDisposedException("stream"));
                base.Dispose(disposing);
            }
        }

        [Fact]
        public async Task ABodyOfExactlyTheBoundIsReadAndOneByteMoreIsRefused()
        {
            var body = new byte[5000];
            new Random(1).NextBytes(body);
            Assert.Equal(body, await ProductTransport.ReadBoundedAsync(new MemoryStream(body), 5000, CancellationToken.None));
            // 5001 bytes against a bound of 5000 is the smallest possible overrun.
            await Assert.ThrowsAsync<InvalidDataException>(
                () => ProductTransport.ReadBoundedAsync(new MemoryStream(new byte[5001]), 5000, CancellationToken.None));
        }

        [Fact]
        public async Task CancellationBreaksAStalledReadAsCancelled()
        {
            using (var cancellation = new CancellationTokenSource())
            {
                Task<byte[]> reading = ProductTransport.ReadBoundedAsync(new StalledStream(), 5000, cancellation.Token);
                cancellation.Cancel();
                // The 5000 ms delay turns a read that ignores cancellation into a failed assertion
                // instead of a hung test.
                Assert.Same(reading, await Task.WhenAny(reading, Task.Delay(5000)));
                // ThrowsAnyAsync also accepts TaskCanceledException, which derives from
                // OperationCanceledException.
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => reading);
            }
        }
    }
}
