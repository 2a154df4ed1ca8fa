using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace SentinelTrigger
{
    // The restart heartbeat. The supervisor starts a companion, this same program run as
    // --heartbeat <pid>, and pulses it through the companion's standard input. The companion
    // starts the program again when the pulses end without a stop line: the pipe closing means a
    // crash, and a silence of FreezeMilliseconds means a freeze.
    internal sealed class HeartbeatSupervisor : IDisposable
    {
        private const int FreezeMilliseconds = 15000;
        private const string StopLine = "stop";
        private readonly bool dryRun;
        private Process companion;
        private bool stopped;

        internal HeartbeatSupervisor(bool dryRun)
        {
            this.dryRun = dryRun;
        }

        // Process.Start of a managed program needs its absolute path under Mono; the assembly's
        // location is one on every host.
        private static string ProgramPath
        {
            get { return typeof(HeartbeatSupervisor).Assembly.Location; }
        }

        internal void Start(bool testCycle)
        {
            companion = Process.Start(new ProcessStartInfo(
                ProgramPath,
                "--heartbeat " + Process.GetCurrentProcess().Id + (dryRun ? " --dry-run" : ""))
            {
                UseShellExecute = false,
                RedirectStandardInput = true
            });
            // The companion starts from a known state: nothing armed.
            Pulse(false, testCycle);
        }

        internal void Pulse(bool armed, bool testCycle)
        {
            if (companion == null || stopped || companion.HasExited)
                throw new InvalidOperationException("The restart companion is not running.");
            companion.StandardInput.WriteLine((armed ? "armed" : "idle") + (testCycle ? " test" : ""));
            companion.StandardInput.Flush();
        }

        // Stop is called on every path that ends the program or hands it to Windows, sometimes
        // twice, so it never throws.
        internal void Stop()
        {
            if (companion == null || stopped) return;
            stopped = true;
            try
            {
                companion.StandardInput.WriteLine(StopLine);
                companion.StandardInput.Close();
            }
            catch (IOException)
            {
                // The companion is already gone; there is nothing left to stop.
            }
        }

        public void Dispose()
        {
            // A pipe closed without the stop line would read as a crash and restart the program.
            Stop();
            if (companion != null)
            {
                companion.Dispose();
                companion = null;
            }
        }

        // Program.Main's --heartbeat path: args are --heartbeat <pid> [--dry-run].
        internal static void RunCompanion(string[] args)
        {
            int programId = int.Parse(args[1]);
            Supervise(
                new StreamReader(Console.OpenStandardInput()),
                FreezeMilliseconds,
                Array.IndexOf(args, "--dry-run") >= 0,
                () =>
                {
                    try
                    {
                        Process frozen = Process.GetProcessById(programId);
                        frozen.Kill();
                        frozen.WaitForExit(5000);
                    }
                    catch (ArgumentException)
                    {
                        // It ended by itself in the meantime.
                    }
                    catch (InvalidOperationException)
                    {
                    }
                },
                arguments => Process.Start(new ProcessStartInfo(ProgramPath, arguments) { UseShellExecute = false })
            );
        }

        // The companion's decision. It reads pulses until a stop line (end quietly), the pipe's end
        // (a crash) or a silence of freezeMilliseconds (a freeze: the frozen program is ended
        // first); after a crash or a freeze it restarts the program once and returns. The restart
        // re-enables (--recover) only when the last pulse said armed and not a test cycle.
        internal static void Supervise(TextReader pulses, int freezeMilliseconds, bool dryRun, Action endFrozen, Action<string> restart)
        {
            bool armed = false;
            bool testCycle = false;
            // The pipe is read on a background thread of its own: reading it through pool tasks
            // sometimes kept Mono from exiting for up to a minute after the stop line.
            var lines = new BlockingCollection<string>();
            var reader = new Thread(() =>
            {
                string next;
                while ((next = pulses.ReadLine()) != null) lines.Add(next);
                lines.CompleteAdding();
            });
            reader.IsBackground = true;
            reader.Start();
            while (true)
            {
                string line;
                if (!lines.TryTake(out line, freezeMilliseconds))
                {
                    // The pipe's end finishes the collection; anything else is a silence.
                    if (lines.IsCompleted) break;
                    endFrozen();
                    break;
                }
                if (line == StopLine) return;
                string[] fields = line.Split(' ');
                armed = fields[0] == "armed";
                testCycle = Array.IndexOf(fields, "test") >= 0;
            }
            restart(((armed && !testCycle ? "--recover" : "") + (dryRun ? " --dry-run" : "")).Trim());
        }
    }
}
