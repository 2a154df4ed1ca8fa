/*
 * Runs a tray application that coordinates two response flows: a manual flow the user enables
 * through a countdown, and an optional locked-session flow fed by an always-running ambient native
 * monitor. Native monitor callbacks may arrive on other threads and are marshalled through the
 * dispatcher window onto the UI thread. There they update the observed lock state and are routed
 * to one flow through GuardRouting. A 50 ms timer polls observers, finishes countdowns, ticks both
 * flows and pulses the restart heartbeat, then calls RenderPhase. RenderPhase applies monitor
 * modes and refreshes the countdown display, tray text, menu and failure reports. Boolean guards
 * such as finished, rendering, configuringAmbient and handlingFailure stop these paths from
 * re-entering one another.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace SentinelTrigger
{
    /// <summary>
    /// Owns the message-loop lifetime: ExitCleanly ends it through ExitThread, and Dispose tears
    /// down every resource this context created.
    /// </summary>
    internal sealed class GuardContext : ApplicationContext
    {
        /// <summary>
        /// The working settings; replaced wholesale by ApplySavedSettings rather than edited here.
        /// </summary>
        private AppSettings settings;
        /// <summary>
        /// The manual-profile flow; assigned in the constructor and replaced on each Enable and
        /// each settings save, so it is never null afterwards.
        /// </summary>
        private ResponseFlow flow;
        /// <summary>
        /// Flow for the locked-session profile; null whenever CanRunLocked was false at the moment
        /// it was last rebuilt.
        /// </summary>
        private ResponseFlow lockedFlow;
        /// <summary>
        /// Hidden window used as the UI-thread dispatcher; its InvokeRequired tells callback
        /// threads apart, and it reports session ending through OnEndingSession.
        /// </summary>
        private readonly ControllerWindow dispatcher;
        /// <summary>
        /// Monotonic millisecond time base for every due time and countdown in this class.
        /// </summary>
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly System.Windows.Forms.Timer timer;
        /// <summary>
        /// Cancelled on Dispose so the startup update check stops waiting.
        /// </summary>
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        /// <summary>
        /// True when started in dry run or under a preview license; every Enable is then forced
        /// into dry run.
        /// </summary>
        private readonly bool defaultDryRun;
        /// <summary>
        /// Injected actions; when present, no license is loaded by default and event history stays
        /// off.
        /// </summary>
        private readonly ISystemActions testActions;
        private readonly Action<AppSettings> commitSettings;
        private readonly Action<HeartbeatSupervisor> startHeartbeat;
        private readonly LicenseService license;
        private readonly UpdateWatcher updates = new UpdateWatcher(new ProductTransport());
        private NativeMonitor monitor;
        private NativeMonitor ambient;
        private ScreensaverWatcher screensaver = new ScreensaverWatcher();
        private IdleWatcher idle = new IdleWatcher();
        private HeartbeatSupervisor heartbeat;
        private CountdownDisplay display;
        private EnabledNotification enabledNotification;
        /// <summary>
        /// Clock time after which the enabled notification is cleared; 0 when none is showing.
        /// </summary>
        private long enabledNotificationUntil;
        private NotifyIcon tray;
        private Icon greyIcon;
        private Icon redIcon;
        private ToolStripMenuItem enableItem;
        private ToolStripMenuItem settingsItem;
        private ToolStripMenuItem testItem;
        private ToolStripMenuItem stopItem;
        private ToolStripMenuItem exitItem;
        private ToolStripMenuItem statusItem;
        private ToolStripMenuItem licenseItem;
        private ToolStripMenuItem updateItem;
        /// <summary>
        /// Set by ExitCleanly and Dispose; every handler checks it first and does nothing
        /// afterwards.
        /// </summary>
        private bool finished;
        private bool disposed;
        /// <summary>
        /// Re-entry guard so a failure raised while a failure is being handled is dropped.
        /// </summary>
        private bool handlingFailure;
        /// <summary>
        /// Makes the unhealthy-monitor check in Tick report at most once per Enable or recovery.
        /// </summary>
        private bool healthFailureReported;
        private bool showingSettings;
        private bool recoveringMonitor;
        /// <summary>
        /// Set by the power callback in NewFlow; RenderPhase clears it and rebuilds the heartbeat
        /// once no power request is outstanding.
        /// </summary>
        private bool heartbeatSuspendedForPower;
        /// <summary>
        /// Set when the dispatcher reports the session ending; blocks heartbeat pulses and rebuilds
        /// until OnPowerCancelled clears it.
        /// </summary>
        private bool sessionEnding;
        private bool configuringAmbient;
        private bool ambientFailureReported;
        private bool heartbeatUnavailable;
        /// <summary>
        /// Last lock state seen from any monitor; when observedSessionKnown is false,
        /// observedSessionLocked means nothing yet.
        /// </summary>
        private bool observedSessionKnown;
        private bool observedSessionLocked;
        /// <summary>
        /// Clock time the countdown began; ArmingSequence.TextAt receives the time elapsed since
        /// then.
        /// </summary>
        private long countdownStart;
        /// <summary>
        /// Next due times for the heartbeat and observer polls; both start at 0, so the first Tick
        /// runs both.
        /// </summary>
        private long heartbeatDue;
        private long observationDue;
        /// <summary>
        /// Clock time of the next ambient rebuild attempt; 0 means no retry is scheduled.
        /// </summary>
        private long ambientRetryDue;
        private bool rendering;
        /// <summary>
        /// True during a test cycle, a dry run requested while defaultDryRun is false; the locked
        /// profile also runs dry then. Cleared on cancel, unlock or settings save.
        /// </summary>
        private bool testCycleDryRun;
        /// <summary>
        /// Screensaver start seen while Settings was open; enabling waits until the dialog has
        /// closed.
        /// </summary>
        private bool pendingSaverStart;
        private bool historyAvailable;
        private bool historyErrorReported;
        /// <summary>
        /// Phases seen by the last RenderPhase, used to detect transitions.
        /// </summary>
        private RunPhase previousPhase;
        private RunPhase previousLockedPhase;
        /// <summary>
        /// Mode last applied to each monitor; null makes the next RenderPhase call SetMode again.
        /// </summary>
        private MonitorMode? appliedMode;
        private MonitorMode? ambientAppliedMode;
        /// <summary>
        /// True from the time a locked flow is built until the current session lock state has been
        /// applied to it.
        /// </summary>
        private bool lockedProfileAwaitingState;
        private SettingsForm openSettings;
        private HistoryForm openHistory;
        private ActivationForm openActivation;
        private bool showingActivation;
        /// <summary>
        /// Text and cancel flag last shown, so unchanged frames skip ShowText.
        /// </summary>
        private string displayedText;
        private bool displayedCanCancel;

        /// <summary>
        /// Public entry: loads the current license, uses real system actions and starts on the
        /// message loop.
        /// </summary>
        public GuardContext(AppSettings settings, bool dryRun, bool showSettings, bool recover)
            : this(settings, dryRun, showSettings, recover, null, true) { }

        /// <summary>
        /// Full constructor; the optional delegates and license let callers replace saving,
        /// licensing and heartbeat start.
        /// </summary>
        internal GuardContext(
            AppSettings settings,
            bool dryRun,
            bool showSettings,
            bool recover,
            ISystemActions testActions,
            bool startAutomatically,
            Action<AppSettings> commitSettings = null,
            LicenseService licenseOverride = null,
            Action<HeartbeatSupervisor> startHeartbeat = null
        )
        {
            // Works on a clone; ApplySavedSettings clones again for each save.
            this.settings = settings.Clone();
            // With injected test actions and no override the license is null, and CanRunReal then
            // falls back to testActions != null.
            this.license = licenseOverride ?? (testActions == null ? LicenseService.Current : null);
            // For example, a preview license with dryRun false still gives defaultDryRun true.
            this.defaultDryRun = dryRun || (license != null && license.IsPreview);
            this.testActions = testActions;
            this.commitSettings = commitSettings ?? SettingsCommit.Save;
            // The default starter reads testCycleDryRun when it is called, not when the
            // constructor runs.
            this.startHeartbeat = startHeartbeat ?? (supervisor => supervisor.Start(testCycleDryRun));
            // History is recorded only by the real, self-starting application.
            this.historyAvailable = testActions == null && startAutomatically;
            EventHistory.Configure(historyAvailable && settings.RecordHistory, settings.HistoryLimit);
            flow = NewFlow(this.settings, defaultDryRun);
            dispatcher = new ControllerWindow(OnEndingSession);
            // Reading Handle creates the window handle on this thread, so BeginInvoke and
            // InvokeRequired work before any window is shown.
            _ = dispatcher.Handle;
            // Ticks every 50 ms; Tick spaces observer polls to 500 ms and heartbeat pulses to 1000
            // ms.
            timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += Tick;
            if (startAutomatically)
            {
                // Start is queued and runs once the message loop first pumps.
                dispatcher.BeginInvoke(new Action(() => Start(showSettings, recover)));
            }
        }

        /// <summary>
        /// Builds a flow over the injected or real actions. Before a power action, the real
        /// actions' callback marks both monitors power-pending and stops the heartbeat until
        /// RenderPhase sees no request outstanding.
        /// </summary>
        private ResponseFlow NewFlow(AppSettings profile, bool dryRun, bool lockedProfile = false)
        {
            ResponseFlow result = new ResponseFlow(
                profile,
                dryRun,
                testActions ??
                    new SystemActions(
                        () =>
                        {
                            if (monitor != null) monitor.PowerPending = true;
                            if (ambient != null) ambient.PowerPending = true;
                            heartbeatSuspendedForPower = true;
                            if (heartbeat != null) heartbeat.Stop();
                        },
                        license
                    )
            );
            // Records each flow activity in history; an activity with LastEvent None is logged as
            // Monitoring with an empty response.
            result.Activity += (source, outcome) =>
            {
                if (!historyAvailable) return;
                EventHistory.Record(
                    source.LastEvent == TriggerEvents.None ? "Monitoring" : Labels.Event(source.LastEvent),
                    lockedProfile ? "Windows locked" : "Normal",
                    source.LastEvent == TriggerEvents.None ? "" : Labels.Response(source.CurrentResponse),
                    outcome,
                    source.DryRun
                );
            };
            return result;
        }

        /// <summary>
        /// With a license, defer to it; without one, real actions are allowed only when test
        /// actions are injected.
        /// </summary>
        private bool CanRunReal
        {
            get
            {
                if (license != null) return license.CanRunRealActions;
                return testActions != null;
            }
        }

        /// <summary>
        /// True while the activation dialog is open or the license reports itself busy.
        /// </summary>
        private bool ActivationInProgress
        {
            get { return showingActivation || (license != null && license.IsBusy); }
        }

        /// <summary>
        /// The locked profile exists only outside activation, with the setting on, and when some
        /// run mode (forced dry run, test cycle or real) is allowed.
        /// </summary>
        private bool CanRunLocked
        {
            get {
                return !ActivationInProgress && settings.MonitorWhileLocked && (defaultDryRun || testCycleDryRun || CanRunReal);
            }
        }

        /// <summary>
        /// Builds the tray icons and menu, then configures the ambient monitor and heartbeat,
        /// starts the timer and refreshes the tray. With recover it enables at once through the
        /// recovery path; otherwise it may open Settings.
        /// </summary>
        private void Start(bool showSettings, bool recover)
        {
            greyIcon = TrayIcons.Create(Color.FromArgb(140, 144, 151));
            redIcon = TrayIcons.Create(Color.FromArgb(240, 54, 70));
            tray = new NotifyIcon
            {
                Icon = greyIcon,
                Text = ProductBrand.Title + " — manual off",
                Visible = true
            };
            var menu = new BrandedTrayMenu();
            statusItem = new ToolStripMenuItem("Manual monitoring off") { Enabled = false };
            // The label says dry run when defaultDryRun forces every run to be dry.
            enableItem = new ToolStripMenuItem(defaultDryRun ? "Enable dry run" : "Enable", null, (sender, args) => Enable(defaultDryRun, false));
            testItem = new ToolStripMenuItem("Test monitoring (no actions)", null, (sender, args) => Enable(true, false));
            settingsItem = new ToolStripMenuItem("Settings…", null, (sender, args) => ShowSettings());
            licenseItem = new ToolStripMenuItem("License and activation…", null, (sender, args) => ShowActivation());
            updateItem = new ToolStripMenuItem("Update available") { Visible = false };
            ToolStripMenuItem historyItem = new ToolStripMenuItem("Event history…", null, (sender, args) => ShowHistory());
            // Ignored while a power request is pending. During the countdown it cancels arming, a
            // dry run stops directly, and a real run asks the flow to lock Windows.
            stopItem = new ToolStripMenuItem("Lock Windows to disable", null, (sender, args) =>
            {
                if (GuardRouting.PowerPending(flow, lockedFlow))
                    return;
                if (flow.Phase == RunPhase.Countdown)
                {
                    CancelArming();
                    return;
                }
                if (flow.DryRun)
                {
                    flow.StopDryRun();
                    // A fresh idle interval keeps idle auto-enable from re-arming right after the
                    // user stops.
                    idle.RequireFreshInterval();
                }
                else
                    flow.RequestUserLock(clock.ElapsedMilliseconds);
                // Forces RenderPhase to reapply the monitor mode.
                appliedMode = null;
                RenderPhase();
            });
            exitItem = new ToolStripMenuItem("Exit", null, (sender, args) =>
            {
                // Exit is allowed only with the manual flow inactive and no power request
                // outstanding.
                if (!flow.Active && !GuardRouting.PowerPending(flow, lockedFlow)) ExitCleanly();
            });
            menu.Items.AddRange(new ToolStripItem[]
            {
                statusItem, new ToolStripSeparator(),
                enableItem, testItem, settingsItem, licenseItem, updateItem, historyItem, stopItem,
                new ToolStripSeparator(), exitItem
            });
            tray.ContextMenuStrip = menu;
            tray.MouseClick += (sender, e) =>
            {
                if (e.Button == MouseButtons.Left) ShowSettings();
            };
            EventHistory.Record("Application started", "Application", "", "Tray application started; normal monitoring off.", defaultDryRun);
            // The ambient monitor is configured first, so the locked flow and observed lock state
            // exist before the first Tick.
            ConfigureAmbient(true);
            ConfigureHeartbeat();
            timer.Start();
            UpdateTray();
            CheckUpdatesAtStartup();
            // Recovery enables without a countdown and applies the current lock state.
            if (recover)
            {
                Enable(defaultDryRun, true);
            }
            else if (showSettings)
            {
                ShowSettings();
            }
        }

        /// <summary>
        /// Always discards any existing supervisor, then starts a fresh one unless the setting is
        /// off, the session is ending or power suspended it. A failure marks recovery unavailable
        /// in the status text; saving settings retries.
        /// </summary>
        private void ConfigureHeartbeat()
        {
            if (heartbeat != null)
            {
                heartbeat.Stop();
                heartbeat.Dispose();
                heartbeat = null;
            }
            heartbeatUnavailable = false;
            if (!settings.RestartHeartbeat || sessionEnding || heartbeatSuspendedForPower)
            {
                return;
            }
            try
            {
                heartbeat = new HeartbeatSupervisor(defaultDryRun);
                startHeartbeat(heartbeat);
                // An immediate pulse reports whether a real run is active and whether a test cycle
                // is under way.
                heartbeat.Pulse(flow.Active && !flow.DryRun, testCycleDryRun);
            }
            catch (Exception)
            {
                if (heartbeat != null)
                {
                    heartbeat.Dispose();
                    heartbeat = null;
                }
                heartbeatUnavailable = true;
                EventHistory.Record("Recovery unavailable", "Application", "", "The restart companion could not start. Save settings to retry.", defaultDryRun);
                ShowBalloon("Restart heartbeat could not start. Monitoring still works. Save Settings to retry.");
            }
        }

        /// <summary>
        /// Rebuilds the ambient monitor and the locked flow. While a power request is pending it
        /// only schedules a retry 10 s later. configuringAmbient blocks re-entry from callbacks and
        /// leaves rendering to the finally block.
        /// </summary>
        private void ConfigureAmbient(bool resetError)
        {
            if (finished || configuringAmbient) return;
            if (GuardRouting.PowerPending(flow, lockedFlow))
            {
                ambientRetryDue = clock.ElapsedMilliseconds + 10000;
                return;
            }
            configuringAmbient = true;
            try
            {
                DisposeAmbient();
                // resetError false comes from the periodic retry, so a failed retry does not raise
                // another balloon.
                if (resetError) ambientFailureReported = false;
                // GuardRouting.LockedDryRun decides whether the locked profile runs dry from the
                // forced and test-cycle flags.
                lockedFlow = CanRunLocked
                    ? NewFlow(settings.CreateLockedProfile(), GuardRouting.LockedDryRun(defaultDryRun, testCycleDryRun), true)
                    : null;
                lockedProfileAwaitingState = lockedFlow != null;
                // Resetting to Disabled lets the next RenderPhase see the new locked flow's phase
                // as a change.
                previousLockedPhase = RunPhase.Disabled;
                ambient = new NativeMonitor(
                    OnAmbientTrigger,
                    OnSessionLocked,
                    OnSessionUnlocked,
                    ReportAmbientFailure
                );
                ambient.PowerCancelled += OnPowerCancelled;
                // Always start native registrations, even if no locked actions are
                // enabled.
                ambient.Start(
                    CanRunLocked ? settings.LockedActionEvents : TriggerEvents.None,
                    false
                );
                if (!ambient.IsHealthy)
                {
                    ReportAmbientFailure("The Windows session and device observer could not start.");
                }
                else
                {
                    // Clears any scheduled retry once the observer is healthy.
                    ambientRetryDue = 0;
                    // Locked now: ObserveLocked(true) initialises the new locked flow. Unlocked
                    // after a recorded lock: the unlock path runs. Otherwise the unlocked state is
                    // recorded.
                    if (ambient.SessionStateKnown)
                    {
                        if (ambient.SessionIsLocked)
                        {
                            ObserveLocked(true);
                        }
                        else if (observedSessionKnown && observedSessionLocked)
                        {
                            OnSessionUnlocked();
                        }
                        else
                        {
                            observedSessionKnown = true;
                            observedSessionLocked = false;
                            lockedProfileAwaitingState = false;
                        }
                    }
                    // Forces the new ambient monitor's mode to be applied on render.
                    ambientAppliedMode = null;
                }
            }
            catch (Exception exception)
            {
                // An exception during the rebuild counts as an ambient failure and schedules a
                // retry.
                ReportAmbientFailure(exception.Message);
            }
            finally
            {
                configuringAmbient = false;
                RenderPhase();
            }
        }

        /// <summary>
        /// Opens Settings modally, or focuses the activation or existing Settings window instead.
        /// Refuses while a run is active or power is pending. Saved settings apply as soon as
        /// SettingsSaved fires; arming waits until the dialog returns OK.
        /// </summary>
        private void ShowSettings()
        {
            if (showingActivation)
            {
                if (openActivation != null) openActivation.Activate();
                return;
            }
            if (flow.Active || GuardRouting.PowerPending(flow, lockedFlow) || finished) return;
            // History is closed because ShowHistory sends history requests to the open Settings
            // dialog.
            CloseHistory();
            if (showingSettings)
            {
                if (openSettings != null && !openSettings.IsDisposed)
                {
                    if (openSettings.WindowState == FormWindowState.Minimized)
                        openSettings.WindowState = FormWindowState.Normal;
                    openSettings.Activate();
                }
                return;
            }
            showingSettings = true;
            try
            {
                using (
                    SettingsForm dialog = new SettingsForm(
                        settings,
                        commitSettings,
                        ShowActivation,
                        license == null ? "Test actions are injected." : license.Status
                    )
                )
                {
                    openSettings = dialog;
                    dialog.SettingsSaved += (source, args) => ApplySavedSettings(dialog.SavedSettings);
                    // Returning here still runs the finally block, which resets the dialog state.
                    if (dialog.ShowDialog() != DialogResult.OK || finished) return;
                    if (dialog.ArmRequested) Enable(defaultDryRun, false);
                }
            }
            finally
            {
                openSettings = null;
                showingSettings = false;
                UpdateTray();
                // A screensaver start deferred while the dialog was open is handled now.
                if (!finished) ProcessPendingScreensaver();
            }
        }

        /// <summary>
        /// The idle watcher resets only when an idle-related setting changed. The test cycle ends,
        /// the manual flow and screensaver watcher are replaced, and the ambient monitor and
        /// heartbeat are rebuilt, which also retries a heartbeat that failed to start.
        /// </summary>
        private void ApplySavedSettings(AppSettings saved)
        {
            if (finished) return;
            AppSettings old = settings;
            settings = saved.Clone();
            if (
                old.AutoEnableOnIdle != settings.AutoEnableOnIdle ||
                old.IdleTimeoutMinutes != settings.IdleTimeoutMinutes ||
                old.PauseIdleForFullscreen != settings.PauseIdleForFullscreen ||
                old.PauseIdleForDisplayRequired != settings.PauseIdleForDisplayRequired
            )
                idle.Reset();
            EventHistory.Configure(historyAvailable && settings.RecordHistory, settings.HistoryLimit);
            EventHistory.Record("Settings saved", "Application", "", "Monitoring settings updated.", defaultDryRun);
            testCycleDryRun = false;
            flow = NewFlow(settings, defaultDryRun);
            screensaver = new ScreensaverWatcher();
            ConfigureAmbient(true);
            ConfigureHeartbeat();
            UpdateTray();
        }

        /// <summary>
        /// Setting Cancel first makes ShowDialog return Cancel, so ShowSettings neither arms nor
        /// treats it as OK.
        /// </summary>
        private void CloseSettingsDialog()
        {
            if (openSettings == null || openSettings.IsDisposed || !openSettings.Visible) return;
            openSettings.DialogResult = DialogResult.Cancel;
            openSettings.Close();
        }

        /// <summary>
        /// With Settings open, history is shown inside it. Otherwise the existing modeless form is
        /// restored, or a new one is created and owned by the dispatcher.
        /// </summary>
        private void ShowHistory()
        {
            if (finished || flow.Active || GuardRouting.PowerPending(flow, lockedFlow) || ActivationInProgress)
                return;
            if (openSettings != null && !openSettings.IsDisposed)
            {
                openSettings.ShowHistory();
                return;
            }
            if (openHistory != null && !openHistory.IsDisposed)
            {
                if (openHistory.WindowState == FormWindowState.Minimized)
                    openHistory.WindowState = FormWindowState.Normal;
                openHistory.Activate();
                return;
            }
            HistoryForm history = new HistoryForm();
            openHistory = history;
            history.FormClosed += (sender, args) =>
            {
                // Cleared only if this form is still current, so a stale close cannot drop a newer
                // form.
                if (ReferenceEquals(openHistory, history)) openHistory = null;
            };
            try
            {
                history.Show(dispatcher);
            }
            catch
            {
                openHistory = null;
                history.Dispose();
                // The partly created form is released and the error passes to the caller.
                throw;
            }
        }

        /// <summary>
        /// The field is cleared before Close, so the FormClosed handler finds nothing to reset.
        /// </summary>
        private void CloseHistory()
        {
            HistoryForm history = openHistory;
            openHistory = null;
            if (history != null && !history.IsDisposed)
            {
                history.Close();
                history.Dispose();
            }
        }

        /// <summary>
        /// Starts a manual run. After the guards, a real run without a license that allows one
        /// opens activation, unless this is a recovery. Open windows close, the old monitor is
        /// disposed, the locked flow is rebuilt, and a new manual flow enters Countdown before its
        /// monitor starts.
        /// </summary>
        private void Enable(bool dryRun, bool recovery)
        {
            if (
                finished ||
                ActivationInProgress ||
                !settings.HasManualEvents ||
                flow.Active ||
                GuardRouting.PowerPending(flow, lockedFlow)
            )
                return;
            // For example, with defaultDryRun true the Enable item and the test item both run dry.
            dryRun = dryRun || defaultDryRun;
            if (!dryRun && !CanRunReal)
            {
                if (!recovery) ShowActivation();
                return;
            }
            pendingSaverStart = false;
            CloseHistory();
            CloseSettingsDialog();
            DisposeMonitor();
            // Test item with defaultDryRun false: dryRun true, so testCycleDryRun becomes true.
            // With defaultDryRun true it stays false.
            testCycleDryRun = dryRun && !defaultDryRun;
            // The heartbeat learns the test-cycle state before the new monitor starts.
            PulseHeartbeat();
            if (CanRunLocked)
            {
                lockedFlow = NewFlow(settings.CreateLockedProfile(), GuardRouting.LockedDryRun(defaultDryRun, testCycleDryRun), true);
                // If the session is already locked, the new locked flow starts in its locked
                // state.
                if (observedSessionKnown && observedSessionLocked)
                    lockedFlow.Recover(true);
                ambientAppliedMode = null;
            }
            flow = NewFlow(settings, dryRun);
            flow.BeginCountdown();
            // Presetting Countdown keeps the first render from counting the countdown start as a
            // transition.
            previousPhase = RunPhase.Countdown;
            healthFailureReported = false;
            try
            {
                monitor = new NativeMonitor(OnTrigger, OnSessionLocked, OnSessionUnlocked, ReportFailure);
                monitor.PowerCancelled += OnPowerCancelled;
                monitor.Start(settings.ActionEvents);
                // A failure callback during Start may already have ended the flow; a second report
                // is made only while it is still active.
                if (!flow.Active || !monitor.IsHealthy)
                {
                    if (flow.Active) ReportFailure("An input monitor did not start.");
                    return;
                }
                if (recovery)
                {
                    // Lock state comes from the new monitor, or from the ambient monitor when the
                    // new one does not know it yet.
                    bool locked =
                        monitor.SessionStateKnown
                            ? monitor.SessionIsLocked
                            : ambient != null &&
                              ambient.SessionStateKnown &&
                              ambient.SessionIsLocked;
                    flow.Recover(locked);
                    if (monitor.SessionStateKnown && monitor.SessionIsLocked)
                        ObserveLocked(false);
                    appliedMode = null;
                }
                else
                {
                    countdownStart = clock.ElapsedMilliseconds;
                    // The captured monitor lets a late callback from a replaced monitor be
                    // ignored.
                    NativeMonitor countdownMonitor = monitor;
                    countdownMonitor.BeginArmingCancellation(() =>
                    {
                        if (ReferenceEquals(monitor, countdownMonitor))
                            CancelArming();
                    });
                }
                RenderPhase();
                PulseHeartbeat();
            }
            catch (Exception exception)
            {
                ReportFailure(exception.Message);
            }
        }

        /// <summary>
        /// Runs the activation dialog modally. With showingActivation set, CanRunLocked is false,
        /// so the first ConfigureAmbient drops the locked flow and the one in finally rebuilds it
        /// under the license state that results.
        /// </summary>
        private void ShowActivation()
        {
            if (showingActivation)
            {
                if (openActivation != null) openActivation.Activate();
                return;
            }
            if (
                license == null ||
                finished ||
                flow.Active ||
                (lockedFlow != null && lockedFlow.Active) ||
                GuardRouting.PowerPending(flow, lockedFlow)
            )
                return;
            showingActivation = true;
            try
            {
                CloseHistory();
                ConfigureAmbient(true);
                UpdateTray();
                using (ActivationForm activation = new ActivationForm(license))
                {
                    openActivation = activation;
                    // The owner is the Settings dialog when opened from there, otherwise none.
                    activation.ShowDialog(openSettings);
                }
            }
            finally
            {
                openActivation = null;
                showingActivation = false;
                // Time spent in the dialog does not count toward the idle timeout.
                idle.RequireFreshInterval();
                if (!finished)
                {
                    ConfigureAmbient(true);
                    UpdateTray();
                }
            }
        }

        /// <summary>
        /// Runs on the UI thread; the await resumes there through the Windows Forms synchronization
        /// context. After it resumes, it checks finished and updateItem before showing the update
        /// item.
        /// </summary>
        private async void CheckUpdatesAtStartup()
        {
            if (license == null) return;
            Uri download = await updates.CheckAsync(
                settings.CheckForUpdatesAtStartup,
                license.SiteOrigin,
                "2.0.0",
                lifetime.Token
            );
            if (download == null || finished || updateItem == null) return;
            updateItem.Visible = true;
            updateItem.Click += (sender, args) =>
            {
                try
                {
                    // Shell execution lets the system open the download address in its default
                    // handler.
                    Process.Start(new ProcessStartInfo(download.AbsoluteUri) { UseShellExecute = true });
                }
                catch (Exception)
                {
                    ShowBalloon("The download page could not be opened.");
                }
            };
        }

        /// <summary>
        /// Acts only when the flow confirms it left the countdown. Ending a test cycle rebuilds the
        /// locked flow with defaultDryRun, restoring its locked state if the session is locked.
        /// </summary>
        private void CancelArming()
        {
            if (finished || GuardRouting.PowerPending(flow, lockedFlow)) return;
            if (!flow.CancelCountdown()) return;
            pendingSaverStart = false;
            idle.RequireFreshInterval();
            if (testCycleDryRun)
            {
                testCycleDryRun = false;
                lockedFlow = CanRunLocked
                    ? NewFlow(settings.CreateLockedProfile(), defaultDryRun, true)
                    : null;
                if (lockedFlow != null && observedSessionKnown && observedSessionLocked)
                    lockedFlow.Recover(true);
                ambientAppliedMode = null;
            }
            appliedMode = null;
            RenderPhase();
            PulseHeartbeat();
        }

        /// <summary>
        /// Order per tick: a pending cancel request, observer polls every 500 ms, a heartbeat every
        /// 1000 ms, countdown completion, the health check, locked then manual flow ticks, the
        /// history error balloon, then RenderPhase.
        /// </summary>
        private void Tick(object sender, EventArgs e)
        {
            if (finished) return;
            long now = clock.ElapsedMilliseconds;
            if (
                flow.Phase == RunPhase.Countdown &&
                monitor != null &&
                monitor.ArmingCancellationRequested
            )
                CancelArming();
            if (now >= observationDue)
            {
                observationDue = now + 500;
                PollObservers(now);
            }
            if (now >= heartbeatDue)
            {
                PulseHeartbeat();
                heartbeatDue = now + 1000;
            }
            // TextAt returning null means the countdown text sequence is over and arming must
            // settle now.
            if (
                flow.Phase == RunPhase.Countdown &&
                ArmingSequence.TextAt(now - countdownStart) == null
            )
            {
                if (monitor == null || !monitor.IsHealthy)
                {
                    ReportFailure("The input monitor stopped before monitoring could be enabled.");
                }
                else if (monitor.TryFinishArmingCancellation())
                {
                    // Recording Armed means RenderPhase will not call SetMode for Armed again, and
                    // it lets the enabled notification appear.
                    flow.Arm();
                    appliedMode = MonitorMode.Armed;
                }
                else if (monitor.ArmingCancellationRequested)
                {
                    CancelArming();
                }
                else
                {
                    // Reached when the cancel window neither closed cleanly nor reported a cancel
                    // request.
                    ReportFailure("The arming countdown could not complete. Monitoring has stopped.");
                }
            }
            if (flow.Active && monitor != null && !monitor.IsHealthy && !healthFailureReported)
            {
                healthFailureReported = true;
                ReportFailure("An input monitor stopped unexpectedly.");
            }
            TickLockedProfile(now);
            TickManualProfile(now);
            // One balloon per run of history errors; the flag resets once LastError clears, so a
            // later error raises a new balloon.
            if (historyAvailable && EventHistory.LastError != null && !historyErrorReported)
            {
                historyErrorReported = true;
                ShowBalloon("Event history could not be saved. Open Event history for details.");
            }
            if (EventHistory.LastError == null) historyErrorReported = false;
            RenderPhase();
        }

        private void TickManualProfile(long now)
        {
            flow.Tick(now);
        }

        private void TickLockedProfile(long now)
        {
            if (lockedFlow == null) return;
            lockedFlow.Tick(now);
        }

        /// <summary>
        /// A healthy ambient monitor is refreshed and reconciled. A stopped one is reported once
        /// and rebuilt after 10 s: stopping at 20000 gives a retry due at 30000. A screensaver
        /// start while Settings is open is deferred and the dialog is cancelled.
        /// </summary>
        private void PollObservers(long now)
        {
            if (ambient != null && ambient.IsHealthy)
            {
                if (ambient.RefreshSessionState()) ReconcileAmbientState();
            }
            else
            {
                if (!ambientFailureReported)
                    ReportAmbientFailure("The Windows session and device observer stopped.");
                if (ambientRetryDue == 0) ambientRetryDue = now + 10000;
                if (now >= ambientRetryDue) ConfigureAmbient(false);
            }
            if (settings.AutoEnableOnScreensaver && settings.HasManualEvents)
            {
                bool running = screensaver.Poll();
                if (
                    running &&
                    !flow.Active &&
                    showingSettings &&
                    !ActivationInProgress &&
                    !GuardRouting.PowerPending(flow, lockedFlow)
                )
                {
                    pendingSaverStart = true;
                    if (openSettings != null && !openSettings.IsDisposed)
                    {
                        openSettings.DialogResult = DialogResult.Cancel;
                        openSettings.Close();
                    }
                }
                // GuardRouting.StartForScreensaver decides from the settings and the current state
                // whether the screensaver starts a run.
                if (GuardRouting.StartForScreensaver(
                        settings,
                        running,
                        flow.Active,
                        showingSettings || ActivationInProgress,
                        GuardRouting.PowerPending(flow, lockedFlow)
                    ))
                {
                    Enable(defaultDryRun, true);
                }
            }
            ProcessPendingScreensaver();
            PollIdle();
        }

        /// <summary>
        /// Enables a run after the configured idle time, but only while no run is active, nothing
        /// blocks it and the session is verified as unlocked. The safe flag goes to idle.Poll,
        /// which decides when to fire.
        /// </summary>
        private void PollIdle()
        {
            if (finished || !settings.AutoEnableOnIdle || !settings.HasManualEvents) return;
            bool safe =
                !sessionEnding &&
                !ActivationInProgress &&
                (defaultDryRun || CanRunReal) &&
                !flow.Active &&
                !GuardRouting.PowerPending(flow, lockedFlow);
            if (safe)
            {
                bool lockedNow;
                // An unverified or locked session counts as unsafe.
                safe = TryVerifiedAmbientLock(out lockedNow) && !lockedNow;
            }
            if (!idle.Poll(
                    settings.IdleTimeoutMinutes,
                    settings.PauseIdleForFullscreen,
                    settings.PauseIdleForDisplayRequired,
                    safe
                ))
            {
                return;
            }
            EventHistory.Record(
                "Inactivity timeout",
                "Normal",
                "",
                "Automatically enabling after " + settings.IdleTimeoutMinutes + " minutes without input.",
                defaultDryRun
            );
            // The recovery path enables without a countdown or activation prompt.
            Enable(defaultDryRun, true);
        }

        /// <summary>
        /// Runs a screensaver start that was deferred while Settings or activation was open; the
        /// flag drops once the feature is off.
        /// </summary>
        private void ProcessPendingScreensaver()
        {
            if (!settings.AutoEnableOnScreensaver || !settings.HasManualEvents)
            {
                pendingSaverStart = false;
                return;
            }
            if (
                !pendingSaverStart ||
                showingSettings ||
                ActivationInProgress ||
                flow.Active ||
                GuardRouting.PowerPending(flow, lockedFlow)
            )
            {
                return;
            }
            pendingSaverStart = false;
            Enable(defaultDryRun, true);
        }

        /// <summary>
        /// Brings the observed lock state in line with the ambient monitor. A new lock, or a locked
        /// flow awaiting its state, goes to ObserveLocked; an unlock after a lock goes to the
        /// unlock path. A plain unlocked reading ends an idle test cycle and rebuilds the locked
        /// flow as the default.
        /// </summary>
        private void ReconcileAmbientState()
        {
            if (ambient == null || !ambient.SessionStateKnown) return;
            if (ambient.SessionIsLocked)
            {
                if (
                    !observedSessionKnown ||
                    !observedSessionLocked ||
                    lockedProfileAwaitingState
                )
                {
                    ObserveLocked(lockedProfileAwaitingState);
                }
            }
            else if (observedSessionKnown && observedSessionLocked)
            {
                OnSessionUnlocked();
            }
            else
            {
                observedSessionKnown = true;
                observedSessionLocked = false;
                lockedProfileAwaitingState = false;
                if (testCycleDryRun && !flow.Active)
                {
                    testCycleDryRun = false;
                    lockedFlow = CanRunLocked ? NewFlow(settings.CreateLockedProfile(), defaultDryRun, true) : null;
                    ambientAppliedMode = null;
                }
            }
        }

        /// <summary>
        /// A failure during an active run becomes a run failure; otherwise only a balloon is shown.
        /// </summary>
        private void PulseHeartbeat()
        {
            if (heartbeat == null || heartbeatSuspendedForPower || sessionEnding) return;
            try
            {
                heartbeat.Pulse(flow.Active && !flow.DryRun, testCycleDryRun);
            }
            catch (Exception exception)
            {
                if (flow.Active)
                    ReportFailure("Restart heartbeat failed: " + exception.Message);
                else
                    ShowBalloon("Restart heartbeat unavailable. Open Settings to retry.");
            }
        }

        /// <summary>
        /// Returns true only when a fresh ambient reading succeeded and the state is known.
        /// Observed state is reconciled first, and ambient is checked again because reconciling
        /// runs lock handlers.
        /// </summary>
        private bool TryVerifiedAmbientLock(out bool locked)
        {
            locked = false;
            if (ambient == null || !ambient.IsHealthy || !ambient.RefreshSessionState()) return false;
            ReconcileAmbientState();
            if (ambient == null || !ambient.SessionStateKnown) return false;
            locked = ambient.SessionIsLocked;
            return true;
        }

        /// <summary>
        /// Runs on the UI thread. Device, power, display, lid or remote events, or a manual flow in
        /// its locked state, force a fresh lock check first. When that check fails and the event
        /// might belong to the locked profile, it is dropped. Events the locked profile owns are
        /// left to the ambient path.
        /// </summary>
        private void OnTrigger(TriggerEvents value)
        {
            if (finished) return;
            if (dispatcher.InvokeRequired)
            {
                Post(() => OnTrigger(value));
                return;
            }
            // Forces the manual monitor mode to be reapplied after any event.
            appliedMode = null;
            bool lockedNow = false;
            if (
                (value & (TriggerEvents.UsbArrival | TriggerEvents.UsbRemoval |
                          TriggerEvents.Resume | TriggerEvents.DisplayChange |
                          TriggerEvents.MonitorConnected | TriggerEvents.MonitorDisconnected |
                          TriggerEvents.PowerUnplugged | TriggerEvents.LidOpened |
                          TriggerEvents.RemoteConnected | TriggerEvents.RemoteDisconnected)) != 0 ||
                flow.SessionIsLocked
            )
            {
                bool previouslyLocked = observedSessionKnown && observedSessionLocked;
                // Refresh the Windows session state before routing, to catch a
                // lock whose notification has not yet arrived.
                if (!TryVerifiedAmbientLock(out lockedNow) &&
                    (flow.SessionIsLocked || previouslyLocked ||
                     GuardRouting.LockedOwnsEvent(settings, value, previouslyLocked)))
                {
                    RenderPhase();
                    return;
                }
            }
            if (GuardRouting.LockedOwnsEvent(settings, value, lockedNow))
            {
                RenderPhase();
                return;
            }
            // GuardRouting chooses which flow, if any, handles the event.
            ResponseFlow target = GuardRouting.SelectEventFlow(settings, flow, lockedFlow, value, lockedNow);
            if (target != null)
                target.Trigger(value, clock.ElapsedMilliseconds);
            RenderPhase();
        }

        /// <summary>
        /// Acts only when locked-session monitoring is on, the lock is verified and the locked
        /// profile owns the event. Only the locked flow may be triggered from here.
        /// </summary>
        private void OnAmbientTrigger(TriggerEvents value)
        {
            if (finished) return;
            if (dispatcher.InvokeRequired)
            {
                Post(() => OnAmbientTrigger(value));
                return;
            }
            ambientAppliedMode = null;
            bool locked;
            if (
                !settings.MonitorWhileLocked ||
                !TryVerifiedAmbientLock(out locked) ||
                !locked ||
                !GuardRouting.LockedOwnsEvent(settings, value, true)
            )
            {
                RenderPhase();
                return;
            }
            // An Ignore rule still leaves a history entry, unless a power request is pending.
            if (
                settings.LockedRuleFor(value) == ResponseKind.Ignore &&
                !GuardRouting.PowerPending(flow, lockedFlow)
            )
            {
                EventHistory.Record(
                    Labels.Event(value),
                    "Windows locked",
                    "Do nothing",
                    "No action selected for this event while Windows is locked.",
                    defaultDryRun || testCycleDryRun
                );
            }
            ResponseFlow target = GuardRouting.SelectEventFlow(settings, flow, lockedFlow, value, true);
            if (ReferenceEquals(target, lockedFlow) && target != null)
                target.Trigger(value, clock.ElapsedMilliseconds);
            RenderPhase();
        }

        private void OnSessionLocked()
        {
            if (finished) return;
            if (dispatcher.InvokeRequired)
            {
                Post(() => OnSessionLocked());
                return;
            }
            ObserveLocked(false);
        }

        /// <summary>
        /// first is true on a transition to locked. Locking closes the activation dialog and tells
        /// the manual flow. The locked flow is initialised on the first lock or when asked, and an
        /// unhealthy manual monitor is rebuilt, failing the run if that fails.
        /// </summary>
        private void ObserveLocked(bool initializeProfile)
        {
            bool first = !observedSessionKnown || !observedSessionLocked;
            observedSessionKnown = true;
            observedSessionLocked = true;
            if (showingActivation && openActivation != null && !openActivation.IsDisposed)
                openActivation.Close();
            flow.SessionLocked(clock.ElapsedMilliseconds);
            if (lockedFlow != null && (first || initializeProfile))
                lockedFlow.Recover(true);
            lockedProfileAwaitingState = false;
            if (flow.Active && monitor != null && !monitor.IsHealthy && !RecreateMonitor())
                flow.Fail("Windows is locked, but manual event monitoring could not recover.");
            appliedMode = null;
            ambientAppliedMode = null;
            // A startup/configuration poll may observe an already-present lock
            // while ConfigureAmbient is still in progress; leave mode application
            // to that owner so recovery is applied exactly once.
            if (!configuringAmbient) RenderPhase();
        }

        /// <summary>
        /// Records the unlock, restarts the idle interval and tells both flows. A test cycle ends
        /// here, and the locked flow is rebuilt with defaultDryRun.
        /// </summary>
        private void OnSessionUnlocked()
        {
            if (finished) return;
            if (dispatcher.InvokeRequired)
            {
                Post(() => OnSessionUnlocked());
                return;
            }
            observedSessionKnown = true;
            observedSessionLocked = false;
            lockedProfileAwaitingState = false;
            idle.RequireFreshInterval();
            flow.SessionUnlocked();
            if (lockedFlow != null) lockedFlow.SessionUnlocked();
            if (testCycleDryRun)
            {
                testCycleDryRun = false;
                lockedFlow = CanRunLocked ? NewFlow(settings.CreateLockedProfile(), defaultDryRun, true) : null;
            }
            appliedMode = null;
            ambientAppliedMode = null;
            RenderPhase();
            PulseHeartbeat();
        }

        /// <summary>
        /// May be called from any thread. A locked flow with an outstanding power request takes the
        /// failure. A locked manual flow with a dead monitor gets a rebuild and fails only if that
        /// fails. Anything else fails the manual flow.
        /// </summary>
        public void ReportFailure(string error)
        {
            if (finished) return;
            if (dispatcher.InvokeRequired)
            {
                Post(() => ReportFailure(error));
                return;
            }
            // Failure handling can call back here through monitor callbacks; those nested calls
            // are dropped.
            if (handlingFailure) return;
            handlingFailure = true;
            try
            {
                if (lockedFlow != null && lockedFlow.PowerRequestOutstanding)
                {
                    lockedFlow.Failure(error, clock.ElapsedMilliseconds);
                }
                else if (flow.SessionIsLocked && monitor != null && !monitor.IsHealthy)
                {
                    if (!RecreateMonitor())
                        flow.Fail("Windows is locked, but manual monitoring failed: " + error);
                }
                else
                {
                    flow.Failure(error, clock.ElapsedMilliseconds);
                }
                appliedMode = null;
                ambientAppliedMode = null;
                RenderPhase();
            }
            finally
            {
                handlingFailure = false;
            }
        }

        /// <summary>
        /// The history entry and balloon appear once per failure run. With the observer still
        /// healthy and a power request outstanding, the error goes to ReportFailure instead.
        /// Otherwise the locked flow fails unless power is pending, and a retry is scheduled.
        /// </summary>
        private void ReportAmbientFailure(string error)
        {
            if (finished) return;
            if (dispatcher.InvokeRequired)
            {
                Post(() => ReportAmbientFailure(error));
                return;
            }
            if (!ambientFailureReported)
                EventHistory.Record("Monitor error", "Application", "", error, defaultDryRun || testCycleDryRun);
            if (ambient != null && ambient.IsHealthy &&
                (flow.PowerRequestOutstanding ||
                 (lockedFlow != null && lockedFlow.PowerRequestOutstanding)))
            {
                ReportFailure(error);
                return;
            }
            if (lockedFlow != null && !GuardRouting.PowerPending(flow, lockedFlow))
                lockedFlow.Fail("Locked-session monitoring unavailable: " + error);
            // A pending retry keeps its time: due 30000, reported at 25000, stays 30000. At 31000
            // it moves to 41000.
            if (ambientRetryDue == 0 || clock.ElapsedMilliseconds >= ambientRetryDue)
                ambientRetryDue = clock.ElapsedMilliseconds + 10000;
            if (!ambientFailureReported)
            {
                ambientFailureReported = true;
                ShowBalloon("Windows session/device monitoring is unavailable. Retrying; open Settings to review.");
            }
            ambientAppliedMode = null;
            if (!configuringAmbient) RenderPhase();
        }

        /// <summary>
        /// Replaces the manual monitor with the same callbacks and events. Returns false if a
        /// rebuild is already running, the new monitor is unhealthy or an exception is thrown.
        /// </summary>
        private bool RecreateMonitor()
        {
            if (recoveringMonitor) return false;
            recoveringMonitor = true;
            try
            {
                DisposeMonitor();
                monitor = new NativeMonitor(OnTrigger, OnSessionLocked, OnSessionUnlocked, error =>
                {
                    // During the rebuild, errors only mark the health failure as reported, to
                    // avoid recursion; later errors go to ReportFailure.
                    if (recoveringMonitor) healthFailureReported = true;
                    else ReportFailure(error);
                });
                monitor.PowerCancelled += OnPowerCancelled;
                monitor.Start(settings.ActionEvents);
                if (!monitor.IsHealthy) return false;
                healthFailureReported = false;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                recoveringMonitor = false;
            }
        }

        /// <summary>
        /// Central state application, guarded against re-entry. It resumes the heartbeat after
        /// power, sets both monitors' modes, and updates the countdown display and tray. It shows
        /// or clears the enabled notification, posts a heartbeat on phase changes and reports flow
        /// results.
        /// </summary>
        private void RenderPhase()
        {
            if (finished || rendering) return;
            rendering = true;
            try
            {
            bool powerPending =
                flow.PowerRequestOutstanding ||
                (lockedFlow != null && lockedFlow.PowerRequestOutstanding);
            if (heartbeatSuspendedForPower && !powerPending && !sessionEnding)
            {
                heartbeatSuspendedForPower = false;
                ConfigureHeartbeat();
            }

            // An inactive manual flow never keeps a monitor.
            if (!flow.Active) DisposeMonitor();
            else if (monitor != null)
            {
                if (flow.Phase != RunPhase.Countdown) monitor.EndArmingCancellation();
                monitor.PowerPending = powerPending;
                // Countdown maps to Disarmed, a pending power request to Capturing, Armed or
                // LockedMonitoring to Armed, and any other active phase to Capturing.
                MonitorMode desired = flow.Phase == RunPhase.Countdown
                    ? MonitorMode.Disarmed : GuardRouting.PowerPending(flow, lockedFlow) ? MonitorMode.Capturing :
                      flow.Phase == RunPhase.Armed || flow.Phase == RunPhase.LockedMonitoring
                        ? MonitorMode.Armed : MonitorMode.Capturing;
                // If the input monitor is unhealthy, fall back to capturing.
                if (desired == MonitorMode.Armed && !monitor.IsHealthy) desired = MonitorMode.Capturing;
                if (appliedMode != desired) { monitor.SetMode(desired); appliedMode = desired; }
            }
            if (ambient != null)
            {
                ambient.PowerPending = powerPending;
                // Unhealthy maps to Disarmed, a pending power request to Capturing, and anything
                // else to Armed.
                MonitorMode desired = !ambient.IsHealthy ? MonitorMode.Disarmed :
                    GuardRouting.PowerPending(flow, lockedFlow) ? MonitorMode.Capturing :
                    MonitorMode.Armed;
                if (ambientAppliedMode != desired) { ambient.SetMode(desired); ambientAppliedMode = desired; }
            }

            // The locked flow is displayed only while it waits for a lock or a power action;
            // otherwise the manual flow is displayed.
            ResponseFlow displayed =
                lockedFlow != null &&
                    (lockedFlow.Phase == RunPhase.WaitingForLock ||
                     lockedFlow.Phase == RunPhase.WaitingForRestartLock ||
                     lockedFlow.Phase == RunPhase.WaitingForPower)
                    ? lockedFlow
                    : flow;
            switch (displayed.Phase)
            {
                case RunPhase.Countdown:
                    UpdateDisplay(
                        ArmingSequence.TextAt(clock.ElapsedMilliseconds - countdownStart) ?? "LOCKED",
                        true
                    );
                    break;
                case RunPhase.WaitingForLock:
                    UpdateDisplay("Locking Windows…");
                    break;
                case RunPhase.WaitingForRestartLock:
                    UpdateDisplay("Locking Windows before restart…");
                    break;
                case RunPhase.WaitingForPower:
                    UpdateDisplay(displayed.CurrentResponse == ResponseKind.Restart ||
                                  displayed.CurrentResponse == ResponseKind.LockThenRestart
                        ? "Restart requested…"
                        : "Shutdown requested…");
                    break;
                default:
                    ClearDisplay();
                    break;
            }
            // Transitions are measured against the previous render, then stored for the next one.
            bool manualChanged = previousPhase != flow.Phase;
            RunPhase lockedPhase = lockedFlow == null ? RunPhase.Disabled : lockedFlow.Phase;
            bool lockedChanged = previousLockedPhase != lockedPhase;
            previousPhase = flow.Phase;
            previousLockedPhase = lockedPhase;
            UpdateTray();
            // Shown once, on the transition into Armed, and only when the monitor is healthy and
            // actually armed.
            if (
                manualChanged &&
                flow.Phase == RunPhase.Armed &&
                monitor != null &&
                monitor.IsHealthy &&
                appliedMode == MonitorMode.Armed
            )
            {
                ShowEnabledNotification();
            }
            // Cleared after 5 s or as soon as any condition for showing it fails.
            if (
                flow.Phase != RunPhase.Armed ||
                monitor == null ||
                !monitor.IsHealthy ||
                GuardRouting.PowerPending(flow, lockedFlow) ||
                sessionEnding ||
                clock.ElapsedMilliseconds >= enabledNotificationUntil
            )
            {
                ClearEnabledNotification();
            }
            // Send a liveness pulse only when the visible run state changes.
            if (manualChanged || lockedChanged) Post(() => PulseHeartbeat());
            if (manualChanged) ReportFlowResult(flow, false);
            if (lockedChanged && lockedFlow != null) ReportFlowResult(lockedFlow, true);
            }
            finally
            {
                rendering = false;
            }
        }

        /// <summary>
        /// Reports only Failed phases, or dry runs that ended Disabled with a detail starting with
        /// DRY RUN. The message box is posted so rendering is not blocked.
        /// </summary>
        private void ReportFlowResult(ResponseFlow source, bool lockedProfile)
        {
            if (source.Phase != RunPhase.Failed &&
                    (source.Phase != RunPhase.Disabled || !source.DryRun ||
                     string.IsNullOrEmpty(source.Detail) ||
                     !source.Detail.StartsWith("DRY RUN", StringComparison.Ordinal)))
                return;
            // Only the shared detector is truly unavailable when the locked
            // observer is down. Ordinary locked-action failures are displayed.
            if (lockedProfile && ambientFailureReported &&
                (ambient == null || !ambient.IsHealthy))
                return;
            string detail = source.Detail;
            string title = lockedProfile
                ? "DeskLatch — locked-session profile" : "DeskLatch";
            MessageBoxIcon icon = source.Phase == RunPhase.Failed
                ? MessageBoxIcon.Warning : MessageBoxIcon.Information;
            Post(() => MessageBox.Show(detail, source.DryRun ? title + " — dry run" : title,
                                       MessageBoxButtons.OK, icon));
        }

        /// <summary>
        /// Sets the icon, tooltip, status text and menu enablement from the current phases; a
        /// pending power request overrides the mode text.
        /// </summary>
        private void UpdateTray()
        {
            if (tray == null) return;
            bool active = flow.Active;
            bool power = GuardRouting.PowerPending(flow, lockedFlow);
            tray.Icon = active ? redIcon : greyIcon;
            string mode = active
                ? (flow.Phase == RunPhase.Countdown
                    ? "manual arming"
                    : flow.DryRun ? "manual dry run" : "manual monitoring")
                : "manual off";
            if (flow.PowerRequestOutstanding ||
                (lockedFlow != null && lockedFlow.PowerRequestOutstanding))
                mode = "Windows power request pending";
            // The lock-guard suffix depends on observer health, the observed lock and whether the
            // locked flow is active.
            string locked = settings.MonitorWhileLocked
                ? (ambient == null || !ambient.IsHealthy
                    ? "; lock guard unavailable"
                    : observedSessionKnown && observedSessionLocked
                        ? (lockedFlow != null && lockedFlow.Active
                            ? "; lock guard active"
                            : "; lock guard stopped")
                        : "; lock guard ready")
                : "";
            if (settings.MonitorWhileLocked && lockedFlow != null && lockedFlow.DryRun)
                locked += " (test)";
            string full = ProductBrand.Title + " — " + mode + locked;
            // Cut to 63 characters, the tooltip length NotifyIcon accepts.
            tray.Text = full.Length > 63 ? full.Substring(0, 63) : full;
            // Capitalises the mode's first letter: manual off becomes Manual off.
            statusItem.Text = mode.Substring(0, 1).ToUpperInvariant() + mode.Substring(1) + locked +
                              (heartbeatUnavailable ? "; recovery unavailable" : "");
            // Settings, license, exit and enable stay disabled during a run, a power request or
            // activation; stop is available only during a run with no power request.
            bool actionsEnabled = !active && !power && !ActivationInProgress;
            settingsItem.Enabled = actionsEnabled && !showingSettings;
            if (licenseItem != null)
                licenseItem.Enabled = actionsEnabled && (lockedFlow == null || !lockedFlow.Active);
            exitItem.Enabled = actionsEnabled;
            enableItem.Enabled = testItem.Enabled = actionsEnabled && settings.HasManualEvents;
            stopItem.Enabled = active && !power;
            stopItem.Text = flow.Phase == RunPhase.Countdown
                ? "Cancel arming"
                : flow.DryRun ? "Stop dry run" : "Lock Windows to disable";
        }

        private void ShowBalloon(string text)
        {
            if (tray == null) return;
            tray.BalloonTipTitle = "DeskLatch";
            tray.BalloonTipText = text;
            tray.ShowBalloonTip(3000);
        }

        /// <summary>
        /// A false argument means the ending was cancelled and is treated as a cancelled power
        /// action. A true one stops the heartbeat and clears the notification, and sessionEnding
        /// blocks further pulses.
        /// </summary>
        private void OnEndingSession(bool ending)
        {
            if (!ending)
            {
                OnPowerCancelled();
                return;
            }
            sessionEnding = true;
            ClearEnabledNotification();
            if (heartbeat != null) heartbeat.Stop();
        }

        /// <summary>
        /// Both flows are told the power action was cancelled. The heartbeat is rebuilt only if it
        /// had been stopped for power or session end.
        /// </summary>
        private void OnPowerCancelled()
        {
            if (finished) return;
            if (dispatcher.InvokeRequired)
            {
                Post(() => OnPowerCancelled());
                return;
            }
            // Read before the flags are cleared below.
            bool wasEnding = sessionEnding || heartbeatSuspendedForPower;
            sessionEnding = false;
            long now = clock.ElapsedMilliseconds;
            flow.PowerCancelled(now);
            if (lockedFlow != null) lockedFlow.PowerCancelled(now);
            heartbeatSuspendedForPower = false;
            if (wasEnding) ConfigureHeartbeat();
            appliedMode = null;
            ambientAppliedMode = null;
            RenderPhase();
        }

        /// <summary>
        /// Queues work on the UI thread and drops it once finished or after the dispatcher is
        /// disposed.
        /// </summary>
        private void Post(Action action)
        {
            try
            {
                if (!finished && !dispatcher.IsDisposed) dispatcher.BeginInvoke(action);
            }
            catch (InvalidOperationException)
            {
                // The controller and its message loop are already gone.
            }
        }

        /// <summary>
        /// Creates the display on first use and skips frames whose text and cancel flag have not
        /// changed.
        /// </summary>
        private void UpdateDisplay(string text, bool canCancel = false)
        {
            if (text == displayedText && canCancel == displayedCanCancel) return;
            if (display == null) display = new CountdownDisplay();
            display.ShowText(text, canCancel);
            displayedText = text;
            displayedCanCancel = canCancel;
        }

        private void ClearDisplay()
        {
            if (display != null)
            {
                display.Dispose();
                display = null;
            }
            displayedText = null;
            displayedCanCancel = false;
        }

        /// <summary>
        /// Shows the enabled notification for 5 s; RenderPhase clears it when
        /// enabledNotificationUntil passes.
        /// </summary>
        private void ShowEnabledNotification()
        {
            ClearEnabledNotification();
            try
            {
                enabledNotification = new EnabledNotification(flow.DryRun);
                enabledNotification.Show();
                enabledNotificationUntil = clock.ElapsedMilliseconds + 5000;
            }
            catch (Exception)
            {
                ClearEnabledNotification();
            }
        }

        private void ClearEnabledNotification()
        {
            if (enabledNotification != null)
            {
                enabledNotification.Dispose();
                enabledNotification = null;
            }
            enabledNotificationUntil = 0;
        }

        /// <summary>
        /// Disarms before disposing. appliedMode is always cleared so a later monitor gets its mode
        /// set.
        /// </summary>
        private void DisposeMonitor()
        {
            if (monitor != null)
            {
                monitor.SetMode(MonitorMode.Disarmed);
                monitor.Dispose();
                monitor = null;
            }
            appliedMode = null;
        }

        /// <summary>
        /// Same pattern as DisposeMonitor, applied to the ambient monitor.
        /// </summary>
        private void DisposeAmbient()
        {
            if (ambient != null)
            {
                ambient.SetMode(MonitorMode.Disarmed);
                ambient.Dispose();
                ambient = null;
            }
            ambientAppliedMode = null;
        }

        /// <summary>
        /// Stops everything first so no handler runs, records the exit, waits up to 2000 for
        /// history to flush, then ends the message loop.
        /// </summary>
        private void ExitCleanly()
        {
            finished = true;
            pendingSaverStart = false;
            if (heartbeat != null) heartbeat.Stop();
            CloseHistory();
            CloseSettingsDialog();
            EventHistory.Record("Application exited", "Application", "", "Intentional Exit.", defaultDryRun);
            EventHistory.Flush(2000);
            ExitThread();
        }

        /// <summary>
        /// Runs once because of the disposed flag. The timer stops first, so no tick can run, and
        /// lifetime is cancelled to end the update check.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && !disposed)
            {
                disposed = true;
                finished = true;
                timer.Stop();
                timer.Dispose();
                lifetime.Cancel();
                lifetime.Dispose();
                if (heartbeat != null)
                {
                    heartbeat.Stop();
                    heartbeat.Dispose();
                }
                CloseHistory();
                DisposeMonitor();
                DisposeAmbient();
                ClearDisplay();
                ClearEnabledNotification();
                if (tray != null)
                {
                    tray.Visible = false;
                    if (tray.ContextMenuStrip != null) tray.ContextMenuStrip.Dispose();
                    tray.Dispose();
                }
                if (greyIcon != null) greyIcon.Dispose();
                if (redIcon != null) redIcon.Dispose();
                dispatcher.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
