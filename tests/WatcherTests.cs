/*
 * Tests three watchers with injected inputs. IdleWatcher reads the time, last input, fullscreen
 * and display-required state through lambdas over this class's fields, so a test sets the fields
 * and then polls. HeartbeatSupervisor.Supervise reads pulse lines from a TextReader and reports a
 * frozen program and each restart's arguments through callbacks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

namespace SentinelTrigger.Tests
{
    public sealed class WatcherTests
    {
        [Fact]
        public void ScreensaverCountsOnlyItsStart()
        {
            // Already running at the first poll, gone, started, still running, started again.
            Queue<bool> running = new Queue<bool>(new[] { true, false, true, true, false, true });
            // Poll is true only when a running poll follows one that was not running, so a
            // screensaver already running at the first poll is not counted as a start.
            ScreensaverWatcher watcher = new ScreensaverWatcher(() => running.Dequeue());
            List<bool> starts = new List<bool>();
            while (running.Count > 0) starts.Add(watcher.Poll());
            Assert.Equal(new[] { false, false, true, false, false, true }, starts);
        }

        private uint now;
        private uint? lastInput = 0;
        private bool fullscreen;
        private bool displayRequired;

        private IdleWatcher NewIdleWatcher()
        {
            return new IdleWatcher(() => now, () => lastInput, () => fullscreen, () => displayRequired);
        }

        [Fact]
        public void IdleIsReachedFromTheLaterOfInputAndIntervalStartThenRestarts()
        {
            // The last input comes 1000 ms before the uint wrap. With 1 as the first argument,
            // true arrives exactly 60000 ms later, after the counter has rolled over.
            now = uint.MaxValue - 1000;
            lastInput = now;
            IdleWatcher idle = NewIdleWatcher();
            // Counted across the tick count's wrap.
            now += 59999;
            Assert.False(idle.Poll(1, true, true, true));
            now += 1;
            Assert.True(idle.Poll(1, true, true, true));
            // The interval restarts, although no input came.
            now += 30000;
            Assert.False(idle.Poll(1, true, true, true));
            // Input later than the interval start counts from the input.
            lastInput = now;
            now += 59999;
            Assert.False(idle.Poll(1, true, true, true));
            now += 1;
            Assert.True(idle.Poll(1, true, true, true));
        }

        [Fact]
        public void UnsafePollRestartsTheInterval()
        {
            IdleWatcher idle = NewIdleWatcher();
            now = 120000;
            // A poll with the last argument false returns false and restarts the interval at
            // 120000, even though the last input at 0 is 120000 ms old, so true comes only at
            // 180000.
            Assert.False(idle.Poll(1, false, false, false));
            now = 179999;
            Assert.False(idle.Poll(1, false, false, true));
            now = 180000;
            Assert.True(idle.Poll(1, false, false, true));
        }

        [Fact]
        public void PauseHoldsTheEnableWithoutRestartingTheInterval()
        {
            IdleWatcher idle = NewIdleWatcher();
            now = 60000;
            fullscreen = true;
            // At 60000 the interval is already due, but fullscreen holds it while the second
            // argument is true, and display-required holds it while the third is true.
            Assert.False(idle.Poll(1, true, false, true));
            fullscreen = false;
            displayRequired = true;
            Assert.False(idle.Poll(1, true, true, true));
            // The pause ends, or its setting is off: the enable follows at once.
            now = 60500;
            // With the third argument false the display-required pause no longer applies, and the
            // enable comes at once because the pauses kept the interval's start.
            Assert.True(idle.Poll(1, true, false, true));
        }

        private readonly List<string> restarts = new List<string>();
        private int frozenEnded;

        private void Supervise(TextReader pulses, bool dryRun)
        {
            HeartbeatSupervisor.Supervise(pulses, 300, dryRun, () => frozenEnded++, restarts.Add);
        }

        [Fact]
        public void CompanionRestartsAfterACrashWithRecoverWhenArmed()
        {
            // The stream ends after an armed pulse, which counts as a crash: the restart gets
            // --recover, plus --dry-run because dry run was passed.
            Supervise(new StringReader("idle\narmed\n"), true);
            Assert.Equal(new[] { "--recover --dry-run" }, restarts);
            Assert.Equal(0, frozenEnded);
        }

        // Pulses its lines, then stays silent as a frozen program does.
        private sealed class FreezingReader : StringReader
        {
            public FreezingReader(string lines) : base(lines) { }

            public override string ReadLine()
            {
                string line = base.ReadLine();
                // Null comes only after the sleep, so the supervisor first sees silence, and the
                // test expects it to end the program as frozen.
                if (line == null) Thread.Sleep(3000);
                return line;
            }
        }

        [Fact]
        public void CompanionEndsAFrozenProgramThenRestartsWithoutRecoverForATestCycle()
        {
            Supervise(new FreezingReader("armed test\n"), false);
            Assert.Equal(1, frozenEnded);
            // A test-cycle pulse leads to a restart with an empty argument string, without
            // --recover.
            Assert.Equal(new[] { "" }, restarts);
        }

        [Fact]
        public void CompanionEndsQuietlyAfterStop()
        {
            // A stop pulse ends supervision with no restart and no frozen end.
            Supervise(new StringReader("armed\nstop\n"), true);
            Assert.Empty(restarts);
            Assert.Equal(0, frozenEnded);
        }

        [Fact]
        public void SupervisorRunsTheCompanionUntilStopped()
        {
            // The real companion: this program started by its absolute path with --heartbeat.
            using (HeartbeatSupervisor supervisor = new HeartbeatSupervisor(true))
            {
                // Ten pulses 100 ms apart alternate the first argument before Stop, and the test
                // passes if nothing throws.
                supervisor.Start(false);
                for (int pulse = 0; pulse < 10; pulse++)
                {
                    Thread.Sleep(100);
                    supervisor.Pulse(pulse % 2 == 0, false);
                }
                supervisor.Stop();
            }
        }
    }
}
