/*
 * A state machine that carries one response from arming, through event detection, to a Windows
 * lock, shutdown or restart, reporting progress through the Activity event. Callers drive it by
 * calling BeginCountdown and then Arm, or Recover, to start monitoring, and Trigger for each
 * event. They call Tick with the current time to expire deadlines, and SessionLocked,
 * SessionUnlocked and PowerCancelled as Windows reports those changes. Each deadline is the
 * caller's time plus a fixed offset. Refused power requests fall back to a lock request, and a
 * refused or unconfirmed lock ends in the Failed phase.
 */
using System;

namespace SentinelTrigger
{
    internal sealed class ResponseFlow
    {
        private readonly AppSettings settings;
        private readonly ISystemActions actions;
        private readonly bool dryRun;
        /// <summary>
        /// End time of the current wait phase. Tick and SessionLocked compare it against only in
        /// WaitingForPower, WaitingForLock and WaitingForRestartLock.
        /// </summary>
        private long deadline;
        public RunPhase Phase { get; private set; }
        public TriggerEvents LastEvent { get; private set; }
        public ResponseKind CurrentResponse { get; private set; }
        public string Detail { get; private set; }
        public bool SessionIsLocked { get; private set; }
        public bool DryRun { get { return dryRun; } }
        public bool PowerRequestOutstanding { get; private set; }
        public long Deadline { get { return deadline; } }
        /// <summary>
        /// True in every phase except Disabled and Failed, so Countdown and the waiting phases
        /// count as active.
        /// </summary>
        public bool Active { get { return Phase != RunPhase.Disabled && Phase != RunPhase.Failed; } }
        internal event Action<ResponseFlow, string> Activity;
        public ResponseFlow(AppSettings settings, bool dryRun, ISystemActions actions)
        {
            // Validate returning anything other than null means the settings are rejected.
            if (settings == null || settings.Validate() != null) throw new ArgumentException("Invalid settings.");
            if (actions == null) throw new ArgumentNullException("actions");
            this.settings = settings.Clone(); this.dryRun = dryRun; this.actions = actions; Phase = RunPhase.Disabled;
        }
        public void BeginCountdown()
        {
            // The call is ignored if the flow is already active, a power request is outstanding,
            // or no manual events are configured.
            if (Active || PowerRequestOutstanding || !settings.HasManualEvents) return;
            Phase = RunPhase.Countdown; Detail = null;
            Emit("Arming countdown started");
        }
        public bool CancelCountdown()
        {
            if (Phase != RunPhase.Countdown) return false;
            Phase = RunPhase.Disabled; Detail = null;
            Emit("Arming cancelled");
            return true;
        }
        public void Arm()
        {
            if (Phase != RunPhase.Countdown) return;
            Phase = RunPhase.Armed;
            Emit("Monitoring armed");
        }
        public void Recover(bool locked)
        {
            SessionIsLocked = locked;
            // The lock state is still recorded, but while a power request is outstanding the
            // current phase is kept.
            if (PowerRequestOutstanding) return;
            Phase = settings.HasManualEvents ? (locked ? RunPhase.LockedMonitoring : RunPhase.Armed) : RunPhase.Disabled;
            if (Active) Emit("Monitoring enabled");
        }
        public bool Trigger(TriggerEvents value, long now)
        {
            if (PowerRequestOutstanding) return false;
            // Rejects events outside ActionEvents and any value that is not a defined member, such
            // as an OR of two flags with no member of its own.
            if ((settings.ActionEvents & value) == 0 || !Enum.IsDefined(typeof(TriggerEvents), value) || value == TriggerEvents.All || value == TriggerEvents.None) return false;
            var response = settings.NormalRuleFor(value);
            bool monitoring = Phase == RunPhase.Armed || Phase == RunPhase.LockedMonitoring;
            // While a plain lock awaits confirmation, only a shutdown, restart or
            // lock-then-restart response may replace it. Any other event is dropped.
            bool escalatesPendingLock = Phase == RunPhase.WaitingForLock && CurrentResponse == ResponseKind.LockWindows && IsPowerResponse(response);
            if (!monitoring && !escalatesPendingLock) return false;
            // Inherit returns before LastEvent and CurrentResponse are recorded.
            if (response == ResponseKind.Inherit) return false;
            LastEvent = value; CurrentResponse = response;
            Detail = Labels.Event(value) + " → " + Labels.Response(response);
            Emit("Event detected");
            // Ignore counts as handled and leaves the phase unchanged.
            if (response == ResponseKind.Ignore) { Emit("Event ignored"); return true; }
            if (response == ResponseKind.LockThenRestart) { BeginLockThenRestart(now); return true; }
            // Already locked, so the flow returns to LockedMonitoring without calling actions.
            if (SessionIsLocked && response == ResponseKind.LockWindows)
            {
                Phase = RunPhase.LockedMonitoring;
                Emit("Windows already locked; no action required");
                return true;
            }
            Execute(now);
            return true;
        }
        private static bool IsPowerResponse(ResponseKind response) { return response == ResponseKind.Shutdown || response == ResponseKind.Restart || response == ResponseKind.LockThenRestart; }
        private void BeginLockThenRestart(long now)
        {
            if (dryRun)
            {
                Detail = "DRY RUN — " + Detail + ". Would lock immediately and restart as soon as Windows confirms the lock. No system action was performed.";
                Phase = RunPhase.Disabled;
                Emit("Dry run; no system action performed");
                return;
            }
            // When the session is already locked, the restart runs at once, since Execute treats
            // LockThenRestart as a restart.
            if (SessionIsLocked) { Execute(now); return; }
            Phase = RunPhase.WaitingForRestartLock;
            // SessionLocked must arrive before this deadline, or Tick or SessionLocked fails the
            // flow.
            deadline = now + 10000;
            Emit("Windows lock requested");
            string error; bool accepted; try { accepted = actions.Lock(out error); } catch (Exception ex) { accepted = false; error = ex.Message; }
            Emit(accepted ? "Windows lock request accepted" : ("Windows lock request refused: " + error));
            // A refused lock cancels the restart outright instead of falling back.
            if (!accepted) Fail("Windows lock failed: " + error + ". Restart cancelled; monitoring has stopped.");
        }
        public void Tick(long now)
        {
            // Example: power requested at 1000 gives a deadline of 16000. Tick(16000) requests a
            // lock with a deadline of 26000, and Tick(26000) without a lock confirmation fails the
            // flow.
            if (Phase == RunPhase.WaitingForPower && now >= deadline)
                RequestLock("Windows has not completed shutdown or restart. Requesting Windows lock while that action finishes or is cancelled.", now);
            else if (Phase == RunPhase.WaitingForLock && now >= deadline)
                Fail("Windows did not confirm locking. Monitoring has stopped. Use Ctrl+Alt+Delete to lock Windows.");
            else if (Phase == RunPhase.WaitingForRestartLock && now >= deadline)
                Fail("Windows did not confirm locking within ten seconds. Restart cancelled; monitoring has stopped.");
        }
        private void Execute(long now)
        {
            if (dryRun) { Detail = "DRY RUN — " + Detail + ". No system action was performed."; Phase = RunPhase.Disabled; Emit("Dry run; no system action performed"); return; }
            if (CurrentResponse == ResponseKind.LockWindows) { RequestLock(Detail, now); return; }
            // Guards against a second power request while one is outstanding.
            if (!IsPowerResponse(CurrentResponse) || PowerRequestOutstanding) return;
            Phase = RunPhase.WaitingForPower; deadline = now + 15000;
            string error; bool restart = CurrentResponse == ResponseKind.Restart || CurrentResponse == ResponseKind.LockThenRestart; string action = restart ? "Restart" : "Shutdown";
            // Set before calling Power, so routing sees the request as pending. A refusal clears
            // it again.
            PowerRequestOutstanding = true;
            Emit(action + " requested");
            bool accepted; try { accepted = actions.Power(restart, settings.ForceCloseApps, out error); } catch (Exception ex) { accepted = false; error = ex.Message; }
            if (!accepted) PowerRequestOutstanding = false;
            Emit(accepted ? (action + " request accepted") : (action + " request refused: " + error));
            // A refused power action degrades to a Windows lock request.
            if (!accepted) RequestLock("Power action failed: " + error + ". Falling back to Windows lock.", now);
        }
        private void RequestLock(string detail, long now)
        {
            // In dry run no lock is attempted, and the flow ends Failed with the message.
            if (dryRun) { Fail("DRY RUN — " + detail + " No system action was performed."); return; }
            Detail = detail; CurrentResponse = ResponseKind.LockWindows;
            // Already locked, so Lock is not called and nothing is emitted.
            if (SessionIsLocked) { Phase = RunPhase.LockedMonitoring; return; }
            Phase = RunPhase.WaitingForLock; deadline = now + 10000;
            Emit("Windows lock requested");
            string error; bool accepted; try { accepted = actions.Lock(out error); } catch (Exception ex) { accepted = false; error = ex.Message; }
            Emit(accepted ? "Windows lock request accepted" : ("Windows lock request refused: " + error));
            if (!accepted) Fail(detail + " Windows lock failed: " + error + ". Monitoring has stopped.");
        }
        public void SessionLocked(long now)
        {
            // The confirmation is emitted only on the transition from unlocked to locked.
            var wasLocked = SessionIsLocked;
            SessionIsLocked = true;
            if (!wasLocked) Emit("Windows lock confirmed");
            if (Phase == RunPhase.WaitingForRestartLock)
            {
                // A confirmation arriving after the deadline still cancels the restart.
                if (now >= deadline) { Fail("Windows did not confirm locking within ten seconds. Restart cancelled; monitoring has stopped."); return; }
                Detail = "Windows lock confirmed; restarting immediately.";
                Execute(now);
            }
            else if (Active && Phase != RunPhase.WaitingForPower)
            {
                Phase = RunPhase.LockedMonitoring;
                Detail = "Windows locked; event monitoring continues until Windows sign-in.";
            }
        }
        public void SessionUnlocked()
        {
            var restartCancelled = CurrentResponse == ResponseKind.LockThenRestart && Phase == RunPhase.WaitingForRestartLock;
            // Any sign-in disables the flow, whatever its phase, including Failed and
            // WaitingForPower.
            SessionIsLocked = false; Phase = RunPhase.Disabled;
            Detail = "Windows sign-in completed. Monitoring disabled.";
            Emit(restartCancelled ? "Windows sign-in completed; pending restart cancelled" : "Windows sign-in completed; monitoring disabled");
        }
        public bool PowerCancelled(long now)
        {
            if (!PowerRequestOutstanding) return false;
            PowerRequestOutstanding = false;
            Emit("Windows cancelled shutdown or restart");
            // An active flow then goes through Failure, which normally falls back to a lock
            // request.
            if (Active) Failure("Windows cancelled shutdown or restart.", now);
            return true;
        }
        public void StopDryRun()
        {
            // Has no effect on a live flow.
            if (dryRun)
            {
                Phase = RunPhase.Disabled; Detail = null;
            }
        }
        /// <summary>
        /// Ignored while inactive or while a power request is outstanding.
        /// </summary>
        public void RequestUserLock(long now) { if (Active && !PowerRequestOutstanding) RequestLock("Locking Windows. Sign in again to disable monitoring.", now); }
        public void Failure(string error, long now)
        {
            // Failure does nothing once the flow has failed or been disabled, so repeated failures
            // do not stack.
            if (Phase == RunPhase.Failed || Phase == RunPhase.Disabled) return;
            // Preserve fail-safe ordering: dry run/countdown failures stop monitoring; an
            // in-flight restart still cancels; every other response falls back to Windows lock.
            if (dryRun || Phase == RunPhase.Countdown) { Fail(error + " Monitoring has stopped."); return; }
            if (Phase == RunPhase.WaitingForRestartLock) { Fail(error + " Restart cancelled while waiting for Windows lock confirmation."); return; }
            if (Phase == RunPhase.WaitingForLock) return; // Windows lock itself failed; do not loop.
            RequestLock(error + " Falling back to Windows lock.", now);
        }
        public void Fail(string error) { Detail = error; Phase = RunPhase.Failed; Emit("Failed: " + error); }
        /// <summary>
        /// Each subscriber is invoked separately and its exceptions are discarded, so one failing
        /// handler cannot skip the others or break off a state change.
        /// </summary>
        private void Emit(string message) { var activity = Activity; if (activity != null) foreach (Action<ResponseFlow, string> subscriber in activity.GetInvocationList()) { try { subscriber(this, message); } catch (Exception) { } } }
    }
}
