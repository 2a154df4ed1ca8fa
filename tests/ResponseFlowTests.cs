/*
 * Drives ResponseFlow through its phases using explicit millisecond timestamps, so timeouts are
 * tested by passing times to Trigger, SessionLocked and Tick instead of waiting. Every flow in a
 * test shares one FakeActions, so Locks and Powers add up across flows and each expected count
 * sums the calls of every flow so far. Flipping AcceptLock or AcceptPower changes the answer to
 * every later call from any flow. The helpers build flows from Rules, collect their Activity
 * messages in one list and arm them through a countdown.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace SentinelTrigger.Tests
{
    public sealed class ResponseFlowTests
    {
        // Counts the calls a flow makes to Windows and answers them as configured.
        private sealed class FakeActions : ISystemActions
        {
            public bool AcceptLock = true, AcceptPower = true;
            public int Locks, Powers;
            public bool LastRestart, LastForce;

            public bool Lock(out string error)
            {
                // The call is counted before it is answered, so refused locks are counted too.
                Locks++;
                error = AcceptLock ? null : "lock refused";
                return AcceptLock;
            }

            public bool Power(bool restart, bool force, out string error)
            {
                // LastRestart and LastForce keep only the arguments of the most recent call.
                Powers++;
                LastRestart = restart;
                LastForce = force;
                error = AcceptPower ? null : "power refused";
                return AcceptPower;
            }
        }

        /// <summary>
        /// xUnit creates a new instance for each test, so the counters and the activity list start
        /// empty in every test.
        /// </summary>
        private readonly FakeActions actions = new FakeActions();
        private readonly List<string> activity = new List<string>();

        // Keyboard locks, a click shuts down, USB arrival restarts, USB removal locks then
        // restarts, and mouse movement is ignored.
        private static AppSettings Rules()
        {
            // Keyboard and USB arrival keep their default rules, and ForceCloseApps being true is
            // why Power receives force true.
            var settings = new AppSettings { ForceCloseApps = true };
            settings.SetNormalRule(TriggerEvents.MouseButton, ResponseKind.Shutdown);
            settings.SetNormalRule(TriggerEvents.UsbRemoval, ResponseKind.LockThenRestart);
            return settings;
        }

        private ResponseFlow NewFlow(bool dryRun = false, AppSettings settings = null)
        {
            var flow = new ResponseFlow(settings ?? Rules(), dryRun, actions);
            flow.Activity += (sender, message) => activity.Add(message);
            return flow;
        }

        private ResponseFlow Armed(bool dryRun = false)
        {
            ResponseFlow flow = NewFlow(dryRun);
            // Arm takes effect only while a countdown is running, as the next test shows.
            flow.BeginCountdown();
            flow.Arm();
            Assert.Equal(RunPhase.Armed, flow.Phase);
            return flow;
        }

        [Fact]
        public void OnlyACountdownArmsOrIsCancelled()
        {
            var flow = new ResponseFlow(Rules(), false, actions);
            // A throwing listener neither breaks the flow nor silences the next one.
            flow.Activity += (sender, message) => { throw new InvalidOperationException(); };
            flow.Activity += (sender, message) => activity.Add(message);
            // Arm with no countdown running changes nothing and logs nothing, so only the four
            // messages asserted below reach the list.
            flow.Arm();
            Assert.Equal(RunPhase.Disabled, flow.Phase);
            Assert.False(flow.CancelCountdown());

            flow.BeginCountdown();
            // A trigger during the countdown is refused.
            Assert.False(flow.Trigger(TriggerEvents.Keyboard, 0));
            Assert.True(flow.CancelCountdown());
            Assert.Equal(RunPhase.Disabled, flow.Phase);
            flow.BeginCountdown();
            flow.Arm();
            // Once the flow is armed there is no countdown left to cancel.
            Assert.False(flow.CancelCountdown());
            Assert.Equal(RunPhase.Armed, flow.Phase);
            Assert.Equal(new[] { "Arming countdown started", "Arming cancelled", "Arming countdown started", "Monitoring armed" },
                         activity);

            var nothing = new AppSettings();
            foreach (TriggerEvents value in AppSettings.EventList) nothing.SetNormalRule(value, ResponseKind.Ignore);
            ResponseFlow idle = NewFlow(false, nothing);
            idle.BeginCountdown();
            // With every event ignored there is nothing to arm for, so BeginCountdown leaves the
            // flow Disabled.
            Assert.Equal(RunPhase.Disabled, idle.Phase);
        }

        [Fact]
        public void RecoverArmsWithoutACountdownInTheCurrentSessionState()
        {
            ResponseFlow unlocked = NewFlow(), locked = NewFlow();
            // Recover arms at once, and a locked session goes straight to LockedMonitoring.
            unlocked.Recover(false);
            locked.Recover(true);
            Assert.Equal(RunPhase.Armed, unlocked.Phase);
            Assert.Equal(RunPhase.LockedMonitoring, locked.Phase);
            Assert.True(locked.SessionIsLocked);
        }

        [Fact]
        public void OnlyASingleEventWithAnActionTriggers()
        {
            ResponseFlow flow = Armed();
            // MouseMove is ignored under Rules. Combined flags, All and None are refused as not
            // being single events, and no action runs for any of them.
            Assert.False(flow.Trigger(TriggerEvents.MouseMove, 0));
            Assert.False(flow.Trigger(TriggerEvents.Keyboard | TriggerEvents.MouseButton, 0));
            Assert.False(flow.Trigger(TriggerEvents.All, 0));
            Assert.False(flow.Trigger(TriggerEvents.None, 0));
            Assert.Equal(RunPhase.Armed, flow.Phase);
            Assert.Equal(0, actions.Locks + actions.Powers);
        }

        [Fact]
        public void LockWaitsTenSecondsForConfirmation()
        {
            ResponseFlow confirmed = Armed(), silent = Armed();
            Assert.True(confirmed.Trigger(TriggerEvents.Keyboard, 1000));
            Assert.Equal(RunPhase.WaitingForLock, confirmed.Phase);
            // The lock is requested at 1000 and confirmed at 1500, well inside the wait.
            confirmed.SessionLocked(1500);
            Assert.Equal(RunPhase.LockedMonitoring, confirmed.Phase);

            silent.Trigger(TriggerEvents.Keyboard, 1000);
            // The trigger came at 1000. At 10999 only 9999 ms have passed; at 11000 the full 10000
            // ms have, so the deadline is inclusive and the flow fails.
            silent.Tick(10999);
            Assert.Equal(RunPhase.WaitingForLock, silent.Phase);
            silent.Tick(11000);
            Assert.Equal(RunPhase.Failed, silent.Phase);
            // Each flow called Lock once, and the silent one fails without trying again.
            Assert.Equal(2, actions.Locks);

            actions.AcceptLock = false;
            ResponseFlow refused = Armed();
            // A refused lock fails the flow at once, without waiting.
            refused.Trigger(TriggerEvents.Keyboard, 0);
            Assert.Equal(RunPhase.Failed, refused.Phase);
        }

        [Fact]
        public void ShutdownAndRestartRequestPowerAndBlockEverythingElseUntilAnswered()
        {
            ResponseFlow shutdown = Armed();
            // The click rule is Shutdown, so Power gets restart false and, through ForceCloseApps,
            // force true.
            Assert.True(shutdown.Trigger(TriggerEvents.MouseButton, 0));
            Assert.Equal(RunPhase.WaitingForPower, shutdown.Phase);
            Assert.True(shutdown.PowerRequestOutstanding);
            Assert.False(actions.LastRestart);
            Assert.True(actions.LastForce);

            // While a power request is outstanding, other triggers, user lock requests and lock
            // notices change neither the phase nor the lock count.
            Assert.False(shutdown.Trigger(TriggerEvents.Keyboard, 1));
            shutdown.RequestUserLock(1);
            shutdown.SessionLocked(2);
            Assert.Equal(RunPhase.WaitingForPower, shutdown.Phase);
            Assert.Equal(0, actions.Locks);

            // USB arrival restarts, so this second Power call has restart true.
            Armed().Trigger(TriggerEvents.UsbArrival, 0);
            Assert.True(actions.LastRestart);
            Assert.Equal(2, actions.Powers);
        }

        [Fact]
        public void PowerFallsBackToLockWhenRefusedOrUnanswered()
        {
            ResponseFlow unanswered = Armed();
            unanswered.Trigger(TriggerEvents.MouseButton, 0);
            // Power was requested at 0. At 14999 nothing happens; at 15000 the wait ends and the
            // flow falls back to locking.
            unanswered.Tick(14999);
            Assert.Equal(0, actions.Locks);
            unanswered.Tick(15000);
            Assert.Equal(RunPhase.WaitingForLock, unanswered.Phase);
            Assert.Equal(1, actions.Locks);

            actions.AcceptPower = false;
            ResponseFlow refused = Armed();
            // A refused Power locks at once and leaves no request outstanding, so a later
            // PowerCancelled has nothing to cancel.
            refused.Trigger(TriggerEvents.UsbArrival, 0);
            Assert.Equal(RunPhase.WaitingForLock, refused.Phase);
            Assert.False(refused.PowerRequestOutstanding);
            Assert.False(refused.PowerCancelled(1));
            Assert.Equal(2, actions.Locks);

            // Already locked: nothing to request, monitoring goes on.
            ResponseFlow locked = Armed();
            locked.SessionLocked(0);
            // Locks stays at 2 because a session that is already locked needs no fallback lock.
            locked.Trigger(TriggerEvents.UsbArrival, 0);
            Assert.Equal(RunPhase.LockedMonitoring, locked.Phase);
            Assert.Equal(2, actions.Locks);
        }

        [Fact]
        public void CancelledPowerLocksOnceAndAPowerRuleMayEscalateOverThatLock()
        {
            ResponseFlow flow = Armed();
            flow.Trigger(TriggerEvents.UsbArrival, 0);
            // The first cancellation locks and returns true; a repeat returns false and adds no
            // lock.
            Assert.True(flow.PowerCancelled(100));
            Assert.False(flow.PowerRequestOutstanding);
            Assert.Equal(RunPhase.WaitingForLock, flow.Phase);
            Assert.False(flow.PowerCancelled(101));
            Assert.Equal(1, actions.Locks);

            // While that lock is unconfirmed another lock rule waits, but a power rule goes ahead.
            Assert.False(flow.Trigger(TriggerEvents.Keyboard, 200));
            Assert.True(flow.Trigger(TriggerEvents.MouseButton, 200));
            Assert.Equal(2, actions.Powers);
            Assert.Equal(RunPhase.WaitingForPower, flow.Phase);
        }

        [Fact]
        public void LockThenRestartRestartsOnlyOnALockConfirmedWithinTenSeconds()
        {
            ResponseFlow confirmed = Armed(), late = Armed(), silent = Armed();
            // All three flows lock at 5000 and wait in WaitingForRestartLock without requesting
            // power.
            foreach (ResponseFlow flow in new[] { confirmed, late, silent }) flow.Trigger(TriggerEvents.UsbRemoval, 5000);
            Assert.Equal(RunPhase.WaitingForRestartLock, silent.Phase);
            Assert.Equal(3, actions.Locks);
            Assert.Equal(0, actions.Powers);

            // 14999 is 9999 ms after the lock, inside the window, so the restart is requested. At
            // 15000, exactly 10000 ms after, a late confirmation fails just as silence does.
            confirmed.SessionLocked(14999);
            Assert.Equal(RunPhase.WaitingForPower, confirmed.Phase);
            Assert.True(actions.LastRestart);
            late.SessionLocked(15000);
            silent.Tick(15000);
            Assert.Equal(RunPhase.Failed, late.Phase);
            Assert.Equal(RunPhase.Failed, silent.Phase);
            Assert.Equal(1, actions.Powers);

            actions.AcceptLock = false;
            ResponseFlow refused = Armed();
            // A refused lock fails the flow, so no restart is ever requested.
            refused.Trigger(TriggerEvents.UsbRemoval, 0);
            Assert.Equal(RunPhase.Failed, refused.Phase);
            Assert.Equal(1, actions.Powers);

            // In a session that is already locked, the restart is requested at once.
            ResponseFlow locked = Armed();
            locked.SessionLocked(0);
            // Locks stays at 4 (three from the trio and one refused) because the locked session
            // needs no lock, while Powers rises to 2.
            locked.Trigger(TriggerEvents.UsbRemoval, 0);
            Assert.Equal(2, actions.Powers);
            Assert.Equal(4, actions.Locks);
        }

        [Fact]
        public void LockedSessionSkipsLockingAndSignInDisablesAndDropsAPendingRestart()
        {
            ResponseFlow flow = Armed();
            flow.SessionLocked(0);
            Assert.Equal(RunPhase.LockedMonitoring, flow.Phase);
            // Trigger still returns true in a locked session, but it only logs that nothing is
            // needed and keeps LockedMonitoring.
            Assert.True(flow.Trigger(TriggerEvents.Keyboard, 1));
            Assert.Equal(RunPhase.LockedMonitoring, flow.Phase);
            Assert.Equal("Windows already locked; no action required", activity[activity.Count - 1]);
            Assert.Equal(0, actions.Locks);
            // Signing in ends monitoring: the flow goes to Disabled and forgets the lock.
            flow.SessionUnlocked();
            Assert.Equal(RunPhase.Disabled, flow.Phase);
            Assert.False(flow.SessionIsLocked);

            // A lock seen while disabled does not start monitoring.
            flow.SessionLocked(2);
            Assert.Equal(RunPhase.Disabled, flow.Phase);

            ResponseFlow pending = Armed();
            pending.Trigger(TriggerEvents.UsbRemoval, 0);
            // Unlocking while a restart waits for its lock cancels that restart, so the lock that
            // arrives at 100 requests no power.
            pending.SessionUnlocked();
            Assert.Equal(RunPhase.Disabled, pending.Phase);
            Assert.Equal("Windows sign-in completed; pending restart cancelled", activity[activity.Count - 1]);
            pending.SessionLocked(100);
            Assert.Equal(0, actions.Powers);
        }

        [Fact]
        public void DryRunTellsWhatWouldHappenAndActsOnNothing()
        {
            foreach (TriggerEvents value in new[] { TriggerEvents.MouseButton, TriggerEvents.UsbRemoval })
            {
                ResponseFlow flow = Armed(true);
                // In dry run a trigger returns true, only describes the response in Detail, and
                // leaves the flow Disabled.
                Assert.True(flow.Trigger(value, 0));
                Assert.Equal(RunPhase.Disabled, flow.Phase);
                Assert.StartsWith("DRY RUN — ", flow.Detail);
            }
            ResponseFlow locking = Armed(true);
            // A user lock in dry run is not performed and ends in Failed.
            locking.RequestUserLock(0);
            Assert.Equal(RunPhase.Failed, locking.Phase);
            Assert.Equal(0, actions.Locks + actions.Powers);

            ResponseFlow stopped = Armed(true), real = Armed();
            // StopDryRun disables a dry-run flow and leaves a real armed flow as it was.
            stopped.StopDryRun();
            real.StopDryRun();
            Assert.Equal(RunPhase.Disabled, stopped.Phase);
            Assert.Equal(RunPhase.Armed, real.Phase);
        }

        [Fact]
        public void FailureStopsACountdownOrRestartAndOtherwiseLocksOnce()
        {
            ResponseFlow counting = NewFlow();
            counting.BeginCountdown();
            // A failure during a countdown fails the flow without locking.
            counting.Failure("Monitor failed.", 0);
            Assert.Equal(RunPhase.Failed, counting.Phase);

            ResponseFlow restarting = Armed();
            restarting.Trigger(TriggerEvents.UsbRemoval, 0);
            // A failure during lock-then-restart also fails the flow; Locks stays at 1, the lock
            // from the trigger itself.
            restarting.Failure("Monitor failed.", 0);
            Assert.Equal(RunPhase.Failed, restarting.Phase);
            Assert.Equal(1, actions.Locks);

            ResponseFlow armed = Armed();
            // From Armed a failure locks once, and the second failure adds no lock, giving 2
            // together with the lock above.
            armed.Failure("Monitor failed.", 0);
            Assert.Equal(RunPhase.WaitingForLock, armed.Phase);
            armed.Failure("Monitor failed.", 0);
            Assert.Equal(RunPhase.WaitingForLock, armed.Phase);
            Assert.Equal(2, actions.Locks);
            Assert.Equal(0, actions.Powers);
        }
    }
}
