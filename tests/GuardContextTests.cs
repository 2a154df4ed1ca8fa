/*
 * Drives a real GuardContext and ControllerWindow on the test thread. Events are injected through
 * NativeMethods.ApplyStandInEvent, and PumpUntil pumps the WinForms message loop so that timers
 * and posted work can run. Private fields are read by reflection to observe the menu and the run
 * phase.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace SentinelTrigger.Tests
{
    // The tray controller as the program joins it: tray menu, countdown, native monitor, rules
    // and the system actions, with Windows played by the stand-in.
    public sealed class GuardContextTests
    {
        /// <summary>
        /// Lock always succeeds and is counted. Power fails with an error, so the test expects no
        /// power request.
        /// </summary>
        private sealed class CountingActions : ISystemActions
        {
            public int Locks;
            public bool Lock(out string error) { Locks++; error = null; return true; }
            public bool Power(bool restart, bool force, out string error) { error = "Not expected."; return false; }
        }

        /// <summary>
        /// Processes pending messages and sleeps 10 ms between checks until the condition holds or
        /// the time runs out. It then checks once more, so a condition met during the last wait
        /// still counts.
        /// </summary>
        private static bool PumpUntil(Func<bool> condition, int milliseconds)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!condition() && clock.ElapsedMilliseconds < milliseconds)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return condition();
        }

        /// <summary>
        /// Reads a non-public instance field by name. If the name no longer matches, GetField
        /// returns null and the GetValue call throws.
        /// </summary>
        private static T Field<T>(GuardContext context, string name)
        {
            return (T)typeof(GuardContext).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(context);
        }

        [Fact]
        public void EscapeCancelsTheCountdownAndAnArmedKeyLocksWindows()
        {
            NativeMethods.ApplyStandInEvent("unlock");
            var actions = new CountingActions();
            var settings = new AppSettings { RestartHeartbeat = false };
            using (var context = new GuardContext(settings, false, false, false, actions, true, saved => { }))
            {
                // The menu item may not exist right after construction, so the test waits for it
                // before clicking.
                Assert.True(PumpUntil(() => Field<ToolStripMenuItem>(context, "enableItem") != null, 5000));
                Func<RunPhase> phase = () => Field<ResponseFlow>(context, "flow").Phase;

                Field<ToolStripMenuItem>(context, "enableItem").PerformClick();
                Assert.Equal(RunPhase.Countdown, phase());
                NativeMethods.ApplyStandInEvent("key Escape");
                Assert.True(PumpUntil(() => phase() == RunPhase.Disabled, 3000));

                Field<ToolStripMenuItem>(context, "enableItem").PerformClick();
                // The wait allows for the full five-second countdown and the ready cue, which
                // ArmingSequence ends at 5600 ms.
                Assert.True(PumpUntil(() => phase() == RunPhase.Armed, 8000));
                Assert.Equal(0, actions.Locks);
                NativeMethods.ApplyStandInEvent("key A");
                // Under the default Keyboard rule any key requests exactly one lock, and the flow
                // moves to WaitingForLock.
                Assert.True(PumpUntil(() => actions.Locks == 1, 3000));
                Assert.Equal(RunPhase.WaitingForLock, phase());
            }
        }

        [Fact]
        public void SessionEndAndItsCancellationReachTheControllerWindow()
        {
            var seen = new System.Collections.Generic.List<bool>();
            using (var window = new ControllerWindow(seen.Add))
            {
                // Reading Handle creates the window, so it can receive the session-end
                // notifications.
                _ = window.Handle;
                NativeMethods.ApplyStandInEvent("shutdown query");
                NativeMethods.ApplyStandInEvent("shutdown cancel");
                Assert.True(PumpUntil(() => seen.Count == 2, 3000));
                Assert.Equal(new[] { true, false }, seen);
            }
        }
    }
}
