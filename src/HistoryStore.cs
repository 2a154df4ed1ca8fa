/*
 * Keeps a list of history entries as JSON in one file, and sends every file access through one
 * background worker. HistoryStore reads the file, appends to it with trimming, and clears it under
 * a lock, always writing through a temporary file that is then swapped in. QueuedHistoryWriter
 * numbers each record, read and clear request and runs them in arrival order on a thread-pool
 * worker. Recording never waits for the disk, while read and clear block for up to two seconds.
 * EventHistory exposes one shared writer whose file sits beside the settings file. Failures
 * surface as a single last-error message, and a newer request's error takes precedence over an
 * older one's.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Threading;

namespace SentinelTrigger {
    internal sealed class HistoryStore {
        /// <summary>
        /// Monitor locks are re-entrant, so Append can call Read while already holding this lock.
        /// </summary>
        private readonly object gate = new object();
        private readonly string path;

        internal HistoryStore(string path) {
            this.path = path;
        }

        internal List<HistoryEntry> Read() {
            lock (gate) {
                if (!File.Exists(path)) return new List<HistoryEntry>();
                // The size is checked before deserializing, so an oversized file is rejected
                // without being loaded.
                const int MaximumHistoryBytes = 16 * 1024 * 1024;
                if (new FileInfo(path).Length > MaximumHistoryBytes)
                    throw new InvalidDataException("History file is too large.");
                using (var file = File.OpenRead(path)) {
                    var serializer = new DataContractJsonSerializer(typeof(List<HistoryEntry>));
                    var entries = serializer.ReadObject(file) as List<HistoryEntry>;
                    // The 5000-entry ceiling is the same as the largest retention Append accepts,
                    // so a file this class wrote always passes.
                    if (entries == null || entries.Count > 5000 || entries.Exists(item => item == null)) throw new InvalidDataException("Invalid history file.");
                    return entries;
                }
            }
        }

        internal void Append(HistoryEntry entry, int limit) {
            // The 100 to 5000 range matches the one QueuedHistoryWriter.Configure enforces.
            if (entry == null || limit < 100 || limit > 5000) throw new ArgumentException("Invalid history entry or retention limit.");
            lock (gate) {
                var entries = Read();
                entries.Add(entry);
                // Oldest entries sit at the front. For example, with limit 500 and 500 stored
                // entries, adding one gives 501, and RemoveRange(0, 1) drops the oldest.
                if (entries.Count > limit) entries.RemoveRange(0, entries.Count - limit);
                Save(entries);
            }
        }

        internal void Clear() {
            lock (gate) Save(new List<HistoryEntry>());
        }

        private void Save(List<HistoryEntry> entries) {
            // GetFullPath ensures a bare file name still yields a parent directory to create.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            // The random suffix gives a unique name, and FileMode.CreateNew fails rather than
            // overwrite an existing file.
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                    var serializer = new DataContractJsonSerializer(typeof(List<HistoryEntry>));
                    serializer.WriteObject(file, entries);
                    // Flushing to disk before the swap means the replacement file holds the
                    // complete data.
                    file.Flush(true);
                }
                // File.Replace needs an existing target, so the first save moves the temporary
                // file into place instead.
                if (File.Exists(path)) File.Replace(temporary, path, null);
                else File.Move(temporary, path);
            } finally {
                // After a successful swap the temporary file is gone; this only removes it when
                // writing or swapping failed.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }
    }
    internal sealed class QueuedHistoryWriter {
        private const int MaximumPending = 5000;
        private const int ViewerWaitMilliseconds = 2000;
        private enum WorkKind { Append, Read, Clear }
        /// <summary>
        /// Sequence is the request's position among accepted work and is what callers wait on.
        /// Order also counts rejected requests and decides which error message wins.
        /// </summary>
        private sealed class Work {
            internal WorkKind Kind;
            internal HistoryEntry Entry;
            internal int Retention;
            internal long Sequence;
            internal long Order;
            internal List<HistoryEntry> Result;
            internal Exception Error;
        }

        private readonly object gate = new object();
        private readonly Action<HistoryEntry, int> append;
        private readonly Func<List<HistoryEntry>> read;
        private readonly Action clear;
        private readonly Queue<Work> queue = new Queue<Work>();
        private bool enabled;
        private bool workerRunning;
        /// <summary>
        /// Counts requests queued or being processed; it drops only after the store call finishes.
        /// </summary>
        private int pending;
        private int limit = 500;
        private long acceptedSequence;
        /// <summary>
        /// Waiters compare this against a target sequence; since one worker handles requests in
        /// FIFO order, every lower sequence is also done.
        /// </summary>
        private long completedSequence;
        private long nextOrder;
        /// <summary>
        /// Order of the request whose failure is currently held in lastError.
        /// </summary>
        private long errorOrder;
        private string lastError;

        internal QueuedHistoryWriter(HistoryStore store)
            : this(store.Append, store.Read, store.Clear) {
        }

        internal QueuedHistoryWriter(Action<HistoryEntry, int> append, Func<List<HistoryEntry>> read, Action clear) {
            if (append == null || read == null || clear == null) throw new ArgumentNullException("store operation");
            this.append = append;
            this.read = read;
            this.clear = clear;
        }

        internal string LastError {
            get { lock (gate) return lastError; }
        }

        internal void Configure(bool recording, int retention) {
            if (retention < 100 || retention > MaximumPending) throw new ArgumentOutOfRangeException("retention");
            lock (gate) {
                enabled = recording;
                limit = retention;
            }
        }

        internal void Record(string eventName, string profile, string action, string outcome, bool dryRun) {
            lock (gate) {
                // While recording is disabled, events are dropped without using an order number.
                if (!enabled) return;
                // The number is taken before the capacity check, so a rejection is also ordered
                // against later errors.
                long order = ++nextOrder;
                if (pending >= MaximumPending) {
                    SetError("History queue is full; the newest event was not recorded.", order);
                    return;
                }
                Enqueue(new Work {
                    Kind = WorkKind.Append,
                    Retention = limit,
                    Order = order,
                    Entry = new HistoryEntry {
                        TimeUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                        Event = Bounded(eventName),
                        Profile = Bounded(profile),
                        Action = Bounded(action),
                        Outcome = Bounded(outcome),
                        DryRun = dryRun
                    }
                });
            }
        }

        internal bool Flush(int timeoutMilliseconds) {
            if (timeoutMilliseconds < 0) throw new ArgumentOutOfRangeException("timeoutMilliseconds");
            // Waits for everything accepted so far. It returns false on timeout or whenever an
            // error message is held, even one from an earlier request.
            lock (gate) return WaitFor(acceptedSequence, timeoutMilliseconds) && lastError == null;
        }

        internal List<HistoryEntry> Read() {
            var work = QueueStoreOperation(WorkKind.Read);
            AwaitStoreOperation(work);
            return work.Result;
        }

        internal void Clear() {
            var work = QueueStoreOperation(WorkKind.Clear);
            AwaitStoreOperation(work);
        }

        private Work QueueStoreOperation(WorkKind kind) {
            lock (gate) {
                long order = ++nextOrder;
                if (pending >= MaximumPending) {
                    SetError("History queue is full; the requested history operation was not queued.", order);
                    throw new InvalidOperationException(lastError);
                }
                Work work = new Work { Kind = kind, Order = order };
                Enqueue(work);
                return work;
            }
        }

        private void AwaitStoreOperation(Work work) {
            lock (gate) {
                // Sequence was set in Enqueue while the lock was held, so it is valid here.
                if (!WaitFor(work.Sequence, ViewerWaitMilliseconds))
                    throw new TimeoutException("History storage is still busy. The queued operation may complete later.");
                if (work.Error != null) throw new InvalidOperationException("History storage failed: " + work.Error.Message, work.Error);
            }
        }

        /// <summary>
        /// Callers must hold gate, because Monitor.Wait releases it while sleeping. The loop
        /// rechecks after every pulse, since PulseAll wakes all waiters. For example, with a 2000
        /// ms timeout and a wake at 1500 ms, the next wait is at most 500 ms.
        /// </summary>
        private bool WaitFor(long target, int timeoutMilliseconds) {
            var timer = Stopwatch.StartNew();
            while (completedSequence < target) {
                long remaining = timeoutMilliseconds - timer.ElapsedMilliseconds;
                if (remaining <= 0) return false;
                Monitor.Wait(gate, (int)remaining);
            }
            return true;
        }

        private void Enqueue(Work work) {
            work.Sequence = ++acceptedSequence;
            queue.Enqueue(work);
            pending++;
            // Only one worker runs at a time; a running worker picks up this item from the queue.
            if (workerRunning) return;
            workerRunning = true;
            try {
                if (!ThreadPool.QueueUserWorkItem(ProcessQueue)) throw new InvalidOperationException("The history worker could not be started.");
            } catch (Exception ex) {
                SetError("History could not be saved: " + ex.Message, work.Order);
                while (queue.Count > 0) queue.Dequeue().Error = ex;
                pending = 0;
                completedSequence = acceptedSequence;
                workerRunning = false;
                Monitor.PulseAll(gate);
            }
        }

        private void ProcessQueue(object unused) {
            while (true) {
                Work work;
                lock (gate) {
                    // Clearing workerRunning in the same lock as the empty check means a
                    // concurrent Enqueue either sees the item taken or starts a new worker.
                    if (queue.Count == 0) {
                        workerRunning = false;
                        return;
                    }
                    work = queue.Dequeue();
                }
                // The store call runs outside the lock, so Record and LastError do not block on
                // file I/O.
                try {
                    if (work.Kind == WorkKind.Append) append(work.Entry, work.Retention);
                    else if (work.Kind == WorkKind.Read) work.Result = read();
                    else clear();
                } catch (Exception ex) {
                    work.Error = ex;
                }
                lock (gate) {
                    if (work.Error != null) SetError("History could not be " + (work.Kind == WorkKind.Read ? "read" : work.Kind == WorkKind.Clear ? "cleared" : "saved") + ": " + work.Error.Message, work.Order);
                    else if (work.Kind == WorkKind.Clear && errorOrder <= work.Order) lastError = null;
                    completedSequence = work.Sequence;
                    pending--;
                    Monitor.PulseAll(gate);
                }
            }
        }

        private void SetError(string message, long order) {
            // An error from an older request never replaces one from a newer request.
            if (order < errorOrder) return;
            errorOrder = order;
            lastError = message;
        }

        private static string Bounded(string value) {
            // Null becomes an empty string, and each field is cut to its first 1600 characters.
            return string.IsNullOrEmpty(value) ? "" : (value.Length <= 1600 ? value : value.Substring(0, 1600));
        }
    }

    internal static class EventHistory {
        /// <summary>
        /// Built on first use of EventHistory, with the file path fixed at that moment.
        /// </summary>
        private static readonly QueuedHistoryWriter writer = new QueuedHistoryWriter(new HistoryStore(FilePath));

        internal static string FilePath {
            // history.json is placed in the same directory as the settings file.
            get { return Path.Combine(Path.GetDirectoryName(SettingsStore.FilePath), "history.json"); }
        }

        internal static string LastError {
            get { return writer.LastError; }
        }

        internal static void Configure(bool recording, int retention) {
            writer.Configure(recording, retention);
        }

        internal static void Record(string eventName, string profile, string action, string outcome, bool dryRun) {
            writer.Record(eventName, profile, action, outcome, dryRun);
        }

        internal static bool Flush(int timeoutMilliseconds) {
            return writer.Flush(timeoutMilliseconds);
        }

        internal static List<HistoryEntry> Read() {
            return writer.Read();
        }

        internal static void Clear() {
            writer.Clear();
        }
    }
}
