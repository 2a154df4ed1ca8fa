/*
 * Tests the GuardRouting decisions the controller relies on: which of the manual and
 * locked-profile flows owns an event, when no flow gets it, how a pending power action in either
 * flow blocks every event, and when a screensaver start arms the guard. ArmingSequence's countdown
 * text is checked last.
 */
using Xunit;

namespace SentinelTrigger.Tests
{
    public sealed class GuardRoutingTests
    {
        private sealed class AcceptingActions : ISystemActions
        {
            public bool Lock(out string error) { error = null; return true; }
            public bool Power(bool restart, bool force, out string error) { error = null; return true; }
        }

        /// <summary>
        /// Arms at once after starting the countdown, without waiting out its five seconds.
        /// </summary>
        private static ResponseFlow Armed(AppSettings settings)
        {
            var flow = new ResponseFlow(settings, false, new AcceptingActions());
            flow.BeginCountdown();
            flow.Arm();
            return flow;
        }

        [Fact]
        public void TheLockedFlowOwnsOnlyLockedEventsOfAVerifiedLockWhenEnabled()
        {
            var settings = new AppSettings { MonitorWhileLocked = true };
            foreach (TriggerEvents value in AppSettings.EventList)
            {
                // With MonitorWhileLocked on, the locked flow owns exactly the events in
                // LockedEventMask when the last argument is true, and none of them when it is
                // false.
                Assert.Equal((AppSettings.LockedEventMask & value) != 0, GuardRouting.LockedOwnsEvent(settings, value, true));
                Assert.False(GuardRouting.LockedOwnsEvent(settings, value, false));
            }
            settings.MonitorWhileLocked = false;
            Assert.False(GuardRouting.LockedOwnsEvent(settings, TriggerEvents.UsbArrival, true));
        }

        [Fact]
        public void EventsGoToTheOwningFlowUnlessItsRuleIgnoresThem()
        {
            var settings = new AppSettings { MonitorWhileLocked = true };
            settings.SetNormalRule(TriggerEvents.UsbRemoval, ResponseKind.Ignore);
            settings.SetLockedRule(TriggerEvents.UsbArrival, ResponseKind.Ignore);
            // The locked flow runs on the locked profile, so its normal rules are the locked
            // rules.
            ResponseFlow manual = Armed(settings), locked = Armed(settings.CreateLockedProfile());

            // UsbRemoval goes to the locked flow even though its normal rule is Ignore, because
            // ownership is decided first and the locked rule acts.
            Assert.Same(locked, GuardRouting.SelectEventFlow(settings, manual, locked, TriggerEvents.UsbRemoval, true));
            // The locked owner ignores UsbArrival, and the event is not handed on to the manual
            // flow.
            Assert.Null(GuardRouting.SelectEventFlow(settings, manual, locked, TriggerEvents.UsbArrival, true));
            Assert.Same(manual, GuardRouting.SelectEventFlow(settings, manual, locked, TriggerEvents.UsbArrival, false));
            Assert.Null(GuardRouting.SelectEventFlow(settings, manual, locked, TriggerEvents.UsbRemoval, false));
            // Keyboard has no locked rule, so the manual flow keeps it even while the lock is
            // verified.
            Assert.Same(manual, GuardRouting.SelectEventFlow(settings, manual, locked, TriggerEvents.Keyboard, true));
        }

        [Fact]
        public void APendingPowerActionInEitherFlowBlocksEveryEvent()
        {
            var settings = new AppSettings();
            settings.SetNormalRule(TriggerEvents.UsbRemoval, ResponseKind.LockThenRestart);
            // Three independent armed flows share the same settings. The test expects the default
            // UsbArrival rule to start a power action.
            ResponseFlow idle = Armed(settings), restarting = Armed(settings), powering = Armed(settings);
            Assert.False(GuardRouting.PowerPending(idle, null));

            // Waiting for the restart's lock counts, though no power request has gone out yet.
            restarting.Trigger(TriggerEvents.UsbRemoval, 0);
            Assert.False(restarting.PowerRequestOutstanding);
            Assert.True(GuardRouting.PowerPending(null, restarting));
            // While a power action is pending, even Keyboard, which belongs to the idle manual
            // flow, is routed nowhere.
            Assert.Null(GuardRouting.SelectEventFlow(settings, idle, restarting, TriggerEvents.Keyboard, false));

            powering.Trigger(TriggerEvents.UsbArrival, 0);
            Assert.True(GuardRouting.PowerPending(powering, idle));
            // Still pending once the fallback lock has been requested.
            powering.Tick(15000);
            Assert.Equal(RunPhase.WaitingForLock, powering.Phase);
            Assert.True(GuardRouting.PowerPending(powering, idle));
            Assert.Null(GuardRouting.SelectEventFlow(settings, powering, idle, TriggerEvents.Keyboard, false));
        }

        [Fact]
        public void OnlyTheScreensaverStartArmsAnIdleConfiguredGuard()
        {
            var settings = new AppSettings { AutoEnableOnScreensaver = true };
            // Only this combination returns true. Flipping any one of the other three flags, or
            // turning AutoEnableOnScreensaver off, gives false.
            Assert.True(GuardRouting.StartForScreensaver(settings, true, false, false, false));
            Assert.False(GuardRouting.StartForScreensaver(settings, false, false, false, false));
            Assert.False(GuardRouting.StartForScreensaver(settings, true, true, false, false));
            Assert.False(GuardRouting.StartForScreensaver(settings, true, false, true, false));
            Assert.False(GuardRouting.StartForScreensaver(settings, true, false, false, true));
            settings.AutoEnableOnScreensaver = false;
            Assert.False(GuardRouting.StartForScreensaver(settings, true, false, false, false));
        }
    }

    public sealed class ArmingSequenceTests
    {
        [Fact]
        public void CountsDownFiveSecondsThenShowsTheReadyCueUntil5600()
        {
            // The digit counts whole seconds down from the start, so 999 still shows 5 and 4999
            // shows 1. Times before zero also show 5, LOCKED holds from 5000 through 5599, and
            // null from 5600 means nothing is shown.
            long[] times = { -1500, 0, 999, 1000, 4999, 5000, 5599, 5600 };
            string[] texts = { "5", "5", "5", "4", "1", "LOCKED", "LOCKED", null };
            for (int i = 0; i < times.Length; i++) Assert.Equal(texts[i], ArmingSequence.TextAt(times[i]));
        }
    }
}
