/*
 * Decides which of two response flows, a manual one and a locked one, should handle a trigger
 * event, and whether a screensaver start should begin the manual countdown. A pending power action
 * in either flow blocks routing entirely, so no second response starts while a shutdown or restart
 * may be under way.
 */
namespace SentinelTrigger
{
    internal static class GuardRouting
    {
        internal static bool LockedDryRun(bool globalDryRun, bool manualTestCycle)
        {
            return globalDryRun || manualTestCycle;
        }
        internal static bool PowerPending(ResponseFlow flow)
        {
            // A null flow counts as not pending. A flow waiting for power, or waiting for the lock
            // before a restart, counts as pending even if its request flag is clear.
            return flow != null && (flow.PowerRequestOutstanding || flow.Phase == RunPhase.WaitingForPower || flow.Phase == RunPhase.WaitingForRestartLock);
        }
        internal static bool PowerPending(ResponseFlow manual, ResponseFlow locked)
        {
            return PowerPending(manual) || PowerPending(locked);
        }
        internal static bool LockedOwnsEvent(AppSettings settings, TriggerEvents value, bool verifiedLocked)
        {
            // Only events within AppSettings.LockedEventMask can be owned by the locked flow, and
            // only when the lock has been verified.
            return verifiedLocked && settings.MonitorWhileLocked && (value & AppSettings.LockedEventMask) != 0;
        }
        internal static ResponseFlow SelectEventFlow(AppSettings settings, ResponseFlow manual, ResponseFlow locked, TriggerEvents value, bool verifiedLocked)
        {
            if (PowerPending(manual, locked)) return null;
            // A locked-owned event whose locked rule is Ignore returns null rather than falling
            // back to the manual flow's normal rule.
            if (LockedOwnsEvent(settings, value, verifiedLocked))
                return settings.LockedRuleFor(value) == ResponseKind.Ignore ? null : locked;
            return settings.NormalRuleFor(value) == ResponseKind.Ignore ? null : manual;
        }
        internal static bool StartForScreensaver(AppSettings settings, bool risingEdge, bool manualActive, bool showingSettings, bool powerPending)
        {
            return settings.AutoEnableOnScreensaver && settings.HasManualEvents && risingEdge && !manualActive && !showingSettings && !powerPending;
        }
    }
}
