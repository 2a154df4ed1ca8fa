/*
 * Tests HistoryStore against a fresh temporary folder per test. QueuedHistoryWriter runs either on
 * such a store or on injected append, read and clear delegates that can fail or block. Record
 * returns while a blocked append is still pending, so writes happen off the calling thread. Flush
 * waits up to its timeout and returns false on a timeout or a failed write, and LastError holds
 * the failure message the tests expect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace SentinelTrigger.Tests
{
    public sealed class HistoryStoreTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder, which
        /// Dispose deletes with its contents.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "sentinel-history-" + Guid.NewGuid().ToString("N"));
        private readonly string path;

        public HistoryStoreTests()
        {
            Directory.CreateDirectory(folder);
            path = Path.Combine(folder, "history.json");
        }

        public void Dispose() { Directory.Delete(folder, true); }

        [Fact]
        public void QueuedRecordsKeepTheNewestUpToTheRetention()
        {
            var writer = new QueuedHistoryWriter(new HistoryStore(path));
            writer.Configure(true, 100);
            // 101 records against a limit of 100 drop the oldest one, so the stored list, kept
            // oldest first, runs from event 1 to event 100.
            for (int i = 0; i < 100; i++) writer.Record("event " + i, "Triggers", "Lock", "Locked", false);
            writer.Record("event 100", "Triggers", null, new string('x', 1700), false);
            Assert.True(writer.Flush(30000));
            List<HistoryEntry> entries = writer.Read();

            Assert.Equal(100, entries.Count);
            Assert.Equal("event 1", entries[0].Event);
            Assert.Equal("event 100", entries[99].Event);
            // A null action is stored as an empty string, and an outcome of 1700 characters is cut
            // to 1600.
            Assert.Equal("", entries[99].Action);
            Assert.Equal(1600, entries[99].Outcome.Length);
            // No temporary or backup file is left beside history.json.
            Assert.Equal(new[] { path }, Directory.GetFiles(folder));
        }

        [Fact]
        public void OversizedOrForeignFilesAreRefused()
        {
            var store = new HistoryStore(path);
            // A file of exactly 16 MiB is not refused as too large, while one byte more is, so the
            // size limit is inclusive.
            using (var file = File.Create(path)) file.SetLength(16 * 1024 * 1024);
            Assert.IsNotType<InvalidDataException>(Record.Exception(() => store.Read()));
            using (var file = File.OpenWrite(path)) file.SetLength(16 * 1024 * 1024 + 1);
            Assert.Equal("History file is too large.", Assert.Throws<InvalidDataException>(() => store.Read()).Message);

            // A null element in the array is refused as invalid data.
            File.WriteAllText(path, "[{\"Event\":\"a\"},null]");
            Assert.Throws<InvalidDataException>(() => store.Read());
            // 5001 entries exceed the 5000-entry maximum, so Append refuses the file and writes
            // nothing.
            string tooMany = "[" + string.Join(",", Enumerable.Repeat("{}", 5001)) + "]";
            File.WriteAllText(path, tooMany);
            Assert.Throws<InvalidDataException>(() => store.Append(new HistoryEntry(), 100));
            // The refused file is left as it was.
            Assert.Equal(tooMany, File.ReadAllText(path));
        }
    }

    public sealed class QueuedHistoryWriterTests
    {
        [Fact]
        public void NothingIsQueuedWhileRecordingIsOff()
        {
            int appended = 0;
            // The three delegates replace append, read and clear; only appends are counted here.
            var writer = new QueuedHistoryWriter((entry, limit) => appended++, () => new List<HistoryEntry>(), () => { });
            writer.Configure(false, 100);
            writer.Record("event", "", "", "", false);
            Assert.True(writer.Flush(1000));
            Assert.Equal(0, appended);
            // Limits outside 100 to 5000 throw even when recording is on.
            Assert.Throws<ArgumentOutOfRangeException>(() => writer.Configure(true, 99));
            Assert.Throws<ArgumentOutOfRangeException>(() => writer.Configure(true, 5001));
        }

        [Fact]
        public void StoreFailuresAreReportedAndAClearDropsOlderOnes()
        {
            bool fail = true;
            var writer = new QueuedHistoryWriter(
                (entry, limit) => { if (fail) throw new IOException("disk full"); },
                () => { if (fail) throw new IOException("unreadable"); return new List<HistoryEntry>(); },
                () => { if (fail) throw new IOException("locked"); });
            writer.Configure(true, 100);
            writer.Record("event", "", "", "", false);
            Assert.False(writer.Flush(1000));
            // Each failure is reported with a prefix naming the operation. Read and Clear also
            // throw InvalidOperationException, while Record only leaves the error behind.
            Assert.Equal("History could not be saved: disk full", writer.LastError);

            Assert.Equal("History storage failed: unreadable", Assert.Throws<InvalidOperationException>(() => writer.Read()).Message);
            Assert.Equal("History could not be read: unreadable", writer.LastError);
            Assert.Throws<InvalidOperationException>(() => writer.Clear());
            Assert.Equal("History could not be cleared: locked", writer.LastError);

            fail = false;
            // A successful Clear resets LastError, and a later Flush succeeds.
            writer.Clear();
            Assert.Null(writer.LastError);
            Assert.True(writer.Flush(1000));
        }

        [Fact]
        public void AFullQueueDropsTheNewestAndItsErrorOutranksOlderOnesReportedLater()
        {
            using (var release = new ManualResetEvent(false))
            {
                // Every append blocks until release is set, so 5000 records fill the queue and the
                // next one is dropped.
                var writer = new QueuedHistoryWriter(
                    (entry, limit) => { release.WaitOne(); throw new IOException("disk full"); },
                    () => new List<HistoryEntry>(), () => { });
                writer.Configure(true, 100);
                for (int i = 0; i < 5000; i++) writer.Record("event", "", "", "", false);
                // A zero timeout returns false at once while appends are still blocked.
                Assert.False(writer.Flush(0));
                writer.Record("dropped", "", "", "", false);
                Assert.Equal("History queue is full; the newest event was not recorded.", writer.LastError);
                // Read must pass through the same full queue, so it is refused and replaces the
                // error.
                Assert.Throws<InvalidOperationException>(() => writer.Read());
                Assert.Equal("History queue is full; the requested history operation was not queued.", writer.LastError);

                // The 5000 queued appends now fail, each older than the queue-full error.
                release.Set();
                Assert.False(writer.Flush(5000));
                Assert.Equal("History queue is full; the requested history operation was not queued.", writer.LastError);
                writer.Clear();
                Assert.Null(writer.LastError);
            }
        }
    }
}
