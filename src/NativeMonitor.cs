/*
 * Watches a Windows session for device, monitor, power, lid, session and display changes, plus
 * optional keyboard and mouse activity, and calls the trigger callback when a selected event
 * arrives while armed. A hidden window on the owning UI thread receives the system notifications,
 * while a separate STA thread installs low-level keyboard and mouse hooks and pumps their
 * messages. Both paths go through TryTrigger, which moves a 64-bit gate holding a generation and a
 * mode from Armed to Capturing; hook-thread triggers reach the UI thread as posted messages tagged
 * with that generation. Start must succeed before SetMode can arm, lifecycle methods must run on
 * the constructing thread, and Dispose stops the hook thread before releasing registrations and
 * the window. A separate token lets an Escape press during a disarmed countdown cancel the arming.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace SentinelTrigger
{
    // The native event monitor owns a hidden notification window and two low-level input
    // hooks on one background thread. The callback gate is a single atomic value,
    // so armed/disarmed changes cannot race with event delivery.
    sealed class NativeMonitor : IDisposable
    {
        /// <summary>
        /// Class GUIDs used as device-interface filters in Start and as the expected class in
        /// IsDeviceInterface; the two power GUIDs select power-setting notifications and are
        /// matched again in HandlePowerSetting.
        /// </summary>
        static readonly Guid UsbDeviceInterface = new Guid("A5DCBF10-6530-11D2-901F-00C04FB951ED");
        static readonly Guid MonitorDeviceInterface = new Guid("E6F07B5F-EE97-4A90-B076-33F57BF4EAA7");
        static readonly Guid AcDcPowerSource = new Guid("5D3E9A59-E9D5-4B00-A6BD-FF34FF516548");
        static readonly Guid LidSwitchStateChange = new Guid("BA3E0F4D-B817-4094-A2D1-D56379E6A0F3");
        /// <summary>
        /// Private window messages posted to the notification window and handled in HandleMessage;
        /// their values lie in the application-defined range that starts at 0x8000.
        /// </summary>
        const int TriggerMessage = 0x803D;
        const int FailureMessage = 0x803E;
        const int ArmingCancellationMessage = 0x803F;
        /// <summary>
        /// Low 32 bits of the armingCancellation token: Listening after BeginArmingCancellation,
        /// Requested once the hook sees Escape, Delivered after the UI thread runs the callback;
        /// zero means no cancellation is active.
        /// </summary>
        const int CancellationListening = 0x1;
        const int CancellationRequested = 0x2;
        const int CancellationDelivered = 0x3;
        /// <summary>
        /// Static so that tokens from different monitor instances carry different generations, and
        /// a stale ArmingCancellationMessage only matches the token it was posted for.
        /// </summary>
        static int armingCancellationSequence;
        const int WM_QUIT = 0x0012;
        /// <summary>
        /// Session-change codes from the wParam of WM_WTSSESSION_CHANGE that HandleMessage maps to
        /// the remote triggers.
        /// </summary>
        const int WtsConsoleConnect = 0x1;
        const int WtsRemoteConnect = 0x3;
        /// <summary>
        /// Resume codes from WM_POWERBROADCAST; any of the three raises the Resume trigger.
        /// </summary>
        const int PbtApmResumeCritical = 0x6;
        const int PbtApmResumeSuspend = 0x7;
        const int PbtApmResumeAutomatic = 0x12;
        /// <summary>
        /// Highest power-source value HandlePowerSetting accepts; larger readings are dropped
        /// without changing the stored state.
        /// </summary>
        const int PowerSourceHot = 0x2;
        readonly Action<TriggerEvents> onTrigger;
        readonly Action onSessionLocked;
        readonly Action onSessionUnlocked;
        readonly Action<string> onFailure;
        /// <summary>
        /// Returns true for locked, false for unlocked and null when the state cannot be read; the
        /// internal constructor lets a different reader replace the WTS query.
        /// </summary>
        readonly Func<uint, bool?> sessionStateReader;
        /// <summary>
        /// Managed thread id captured at construction; CheckOwner compares against it, and
        /// TryTrigger uses it to call onTrigger directly when already on this thread.
        /// </summary>
        readonly int ownerThread;
        /// <summary>
        /// Delegates kept in fields so the garbage collector keeps them alive for as long as
        /// Windows holds the hook callback pointers.
        /// </summary>
        readonly NativeMethods.HookProc keyboardCallback;
        readonly NativeMethods.HookProc mouseCallback;
        /// <summary>
        /// Set by HookWorker once both hooks are installed, or when it exits early, releasing the
        /// five-second wait in Start.
        /// </summary>
        readonly ManualResetEvent hookReady = new ManualResetEvent(false);
        /// <summary>
        /// Serialises changes to armingCancellation and onArmingCancellation between the UI thread
        /// and the keyboard hook thread.
        /// </summary>
        readonly object armingBoundary = new object();
        NotificationWindow window;
        /// <summary>
        /// Raised instead of onFailure when Windows sends WM_ENDSESSION with wParam zero while
        /// PowerPending is set.
        /// </summary>
        internal event Action PowerCancelled;
        IntPtr notificationHandle;
        IntPtr displayNotificationHandle;
        IntPtr powerSourceNotificationHandle;
        IntPtr lidNotificationHandle;
        IntPtr keyboardHook;
        IntPtr mouseHook;
        IntPtr targetWindow;
        Thread hookThread;
        uint hookThreadId;
        uint sessionId;
        TriggerEvents selected;
        bool sessionRegistered;
        bool installInputHooks;
        /// <summary>
        /// -1 means no reading yet, so the first power-source or lid notification only records a
        /// baseline and cannot trigger.
        /// </summary>
        int powerSourceState = -1;
        int lidState = -1;
        /// <summary>
        /// Flags stored as int so Interlocked and VolatileRead can share them across the UI, hook
        /// and thread-pool threads; 1 means set.
        /// </summary>
        int started;
        int healthy;
        int stopping;
        int disposed;
        int powerPending;
        int sessionLocked;
        int sessionStateKnown;
        /// <summary>
        /// High 32 bits hold a generation and low 32 bits the MonitorMode, so one compare-exchange
        /// changes the mode and checks the generation together. For example, generation 7 Disarmed
        /// becomes generation 8 Armed in SetMode, and a trigger then moves it to generation 8
        /// Capturing.
        /// </summary>
        long gate;
        /// <summary>
        /// Token in the same layout as the gate: generation in the high half, cancellation phase in
        /// the low half.
        /// </summary>
        long armingCancellation;
        Action onArmingCancellation;
        /// <summary>
        /// Last packed cursor position seen; mouseBaselineKnown says whether it holds a real
        /// reading, and without one the first move while armed triggers.
        /// </summary>
        long lastMousePosition;
        int mouseBaselineKnown;
        /// <summary>
        /// Holds only the first failure message; later failures keep this text and just clear
        /// healthy.
        /// </summary>
        string failure;

        public NativeMonitor(Action<TriggerEvents> onTrigger, Action onSessionLocked, Action onSessionUnlocked, Action<string> onFailure)
            : this(onTrigger, onSessionLocked, onSessionUnlocked, onFailure, null)
        {
        }

        internal NativeMonitor(Action<TriggerEvents> onTrigger, Action onSessionLocked, Action onSessionUnlocked, Action<string> onFailure, Func<uint, bool?> sessionStateReader)
        {
            // All four callbacks are required; only the session reader may be null, and it then
            // falls back to ReadSessionState.
            if (onTrigger == null || onSessionLocked == null || onSessionUnlocked == null || onFailure == null)
                throw new ArgumentNullException("callbacks");
            this.onTrigger = onTrigger;
            this.onSessionLocked = onSessionLocked;
            this.onSessionUnlocked = onSessionUnlocked;
            this.onFailure = onFailure;
            this.sessionStateReader = sessionStateReader ?? ReadSessionState;
            ownerThread = Thread.CurrentThread.ManagedThreadId;
            keyboardCallback = KeyboardHook;
            mouseCallback = MouseHook;
        }

        /// <summary>
        /// True only while not disposed or stopping, with no recorded failure and healthy set; with
        /// input hooks the hook thread must also be alive, otherwise the window and session
        /// registration must exist.
        /// </summary>
        public bool IsHealthy
        {
            get
            {
                return Thread.VolatileRead(ref healthy) == 1 && Thread.VolatileRead(ref disposed) == 0
                    && Thread.VolatileRead(ref stopping) == 0 && Interlocked.CompareExchange(ref failure, null, null) == null
                    && (installInputHooks
                        ? hookThread != null && hookThread.IsAlive
                        : targetWindow != IntPtr.Zero && sessionRegistered);
            }
        }
        /// <summary>
        /// Set by the caller around a shutdown or restart request; HandleMessage clears it
        /// atomically when Windows reports that the session end was cancelled.
        /// </summary>
        public bool PowerPending { get { return Thread.VolatileRead(ref powerPending) != 0; } set { Interlocked.Exchange(ref powerPending, value ? 1 : 0); } }

        public bool SessionIsLocked
        {
            get { return Thread.VolatileRead(ref sessionLocked) != 0; }
        }
        public bool SessionStateKnown
        {
            get { return Thread.VolatileRead(ref sessionStateKnown) != 0; }
        }
        /// <summary>
        /// True from the Escape press until the token is cleared, including after the callback has
        /// already run.
        /// </summary>
        public bool ArmingCancellationRequested
        {
            get
            {
                long state = Interlocked.Read(ref armingCancellation);
                int phase = unchecked((int)state);
                return phase == CancellationRequested || phase == CancellationDelivered;
            }
        }
        /// <summary>
        /// Starts listening for Escape during a countdown. It requires input hooks, a healthy
        /// monitor, an unlocked session and a Disarmed gate, and it refuses a second concurrent
        /// cancellation. The new generation comes from the shared static counter.
        /// </summary>
        public void BeginArmingCancellation(Action callback)
        {
            CheckOwner();
            if (callback == null) throw new ArgumentNullException("callback");
            if (Thread.VolatileRead(ref disposed) != 0) throw new ObjectDisposedException("NativeMonitor");
            if (!installInputHooks || !IsHealthy || SessionIsLocked || GateMode(Interlocked.Read(ref gate)) != MonitorMode.Disarmed)
                throw new InvalidOperationException("Countdown cancellation requires a healthy, disarmed input monitor on an unlocked session.");
            uint generation;
            lock (armingBoundary)
            {
                if (Interlocked.Read(ref armingCancellation) != 0)
                    throw new InvalidOperationException("Countdown cancellation is already active.");
                onArmingCancellation = callback;
                generation = unchecked((uint)Interlocked.Increment(ref armingCancellationSequence));
                Interlocked.Exchange(ref armingCancellation, CancellationToken(generation, CancellationListening));
            }
        }

        /// <summary>
        /// Ends a countdown by arming, but only when no Escape request arrived. The token must
        /// still be Listening, and every health and lock flag is rechecked under the lock, so the
        /// hook cannot request cancellation between the check and the arm. On success the gate
        /// generation is bumped, for example generation 4 Disarmed becomes generation 5 Armed, and
        /// the token is cleared.
        /// </summary>
        public bool TryFinishArmingCancellation()
        {
            CheckOwner();
            if (Thread.VolatileRead(ref disposed) != 0 || !IsHealthy) return false;
            // Records the cursor position before arming, so a stationary mouse does not trigger on
            // its next move report.
            PrepareMouseBaseline();
            long expected, next; uint generation;
            lock (armingBoundary)
            {
                if (unchecked((int)Interlocked.Read(ref armingCancellation)) != CancellationListening
                    || Thread.VolatileRead(ref healthy) == 0 || Thread.VolatileRead(ref stopping) != 0 || Thread.VolatileRead(ref disposed) != 0 || Thread.VolatileRead(ref sessionLocked) != 0)
                    return false;
                expected = Interlocked.Read(ref gate); if (GateMode(expected) != MonitorMode.Disarmed) return false;
                generation = unchecked((uint)(expected >> 32) + 1); next = MakeGate(generation, MonitorMode.Armed);
                Interlocked.Exchange(ref gate, next); Interlocked.Exchange(ref armingCancellation, 0);
                onArmingCancellation = null;
                return true;
            }
        }
        public void EndArmingCancellation() { CheckOwner(); ClearArmingCancellation(); }
        /// <summary>
        /// Reached from Fail and Dispose as well as from the owner's methods, so it takes the lock;
        /// clearing an already cleared token leaves it at zero.
        /// </summary>
        void ClearArmingCancellation()
        {
            lock (armingBoundary)
            {
                Interlocked.Exchange(ref armingCancellation, 0);
                Interlocked.Exchange(ref onArmingCancellation, null);
            }
        }
        /// <summary>
        /// Example: generation 3 with CancellationRequested gives 0x0000000300000002.
        /// </summary>
        static long CancellationToken(uint generation, int state)
        {
            return (((long)generation) << 32) | unchecked((uint)state);
        }

        public void Start(TriggerEvents events)
        {
            Start(events, true);
        }

        /// <summary>
        /// Registers only the notifications that the selected events need, then optionally starts
        /// the hook thread. Exceptions are not rethrown but go through Fail, so callers learn of a
        /// failed start from onFailure and IsHealthy rather than from Start.
        /// </summary>
        public void Start(TriggerEvents events, bool installInputHooks)
        {
            CheckOwner();
            if (Thread.VolatileRead(ref disposed) != 0) throw new ObjectDisposedException("NativeMonitor");
            if (Interlocked.CompareExchange(ref started, 1, 0) != 0) throw new InvalidOperationException("A monitor can only be started once.");
            // An empty event set is allowed only without hooks, where the window still tracks
            // session lock state; bits outside AllConfigurable are rejected.
            if ((events == 0 && installInputHooks) || (events & ~TriggerEvents.AllConfigurable) != 0) throw new ArgumentOutOfRangeException("events");
            selected = events;
            this.installInputHooks = installInputHooks;
            try
            {
                // The session id filters WM_WTSSESSION_CHANGE messages and is the session queried
                // for lock state.
                if (!NativeMethods.ProcessIdToSessionId(NativeMethods.GetCurrentProcessId(), out sessionId))
                    throw LastError("Reading the current Windows session");
                // The window is created on the owner thread, so its notifications are handled by
                // that thread's message loop.
                window = new NotificationWindow(this);
                targetWindow = window.Handle;
                if (!NativeMethods.WTSRegisterSessionNotification(targetWindow, 0))
                    throw LastError("Registering Windows session notifications");
                sessionRegistered = true;
                // An unreadable initial state leaves SessionStateKnown false; the next successful
                // refresh then records it without raising lock or unlock callbacks.
                bool? initialLock = ReadCurrentSessionState();
                if (initialLock != null) { Interlocked.Exchange(ref sessionLocked, initialLock.Value ? 1 : 0); Interlocked.Exchange(ref sessionStateKnown, 1); }
                if ((events & (TriggerEvents.UsbArrival | TriggerEvents.UsbRemoval)) != 0)
                {
                    NativeMethods.DeviceInterface filter = new NativeMethods.DeviceInterface();
                    filter.Size = Marshal.SizeOf(typeof(NativeMethods.DeviceInterface));
                    filter.DeviceType = NativeMethods.DbtDevtypDeviceInterface;
                    filter.ClassGuid = UsbDeviceInterface;
                    notificationHandle = NativeMethods.RegisterDeviceNotification(targetWindow, ref filter, NativeMethods.DeviceNotifyWindowHandle);
                    if (notificationHandle == IntPtr.Zero) throw LastError("Registering USB device notifications");
                }
                if ((events & (TriggerEvents.MonitorConnected | TriggerEvents.MonitorDisconnected)) != 0)
                {
                    NativeMethods.DeviceInterface displayFilter = new NativeMethods.DeviceInterface();
                    displayFilter.Size = Marshal.SizeOf(typeof(NativeMethods.DeviceInterface));
                    displayFilter.DeviceType = NativeMethods.DbtDevtypDeviceInterface;
                    displayFilter.ClassGuid = MonitorDeviceInterface;
                    displayNotificationHandle = NativeMethods.RegisterDeviceNotification(targetWindow, ref displayFilter, NativeMethods.DeviceNotifyWindowHandle);
                    if (displayNotificationHandle == IntPtr.Zero) throw LastError("Registering monitor device notifications");
                }
                if ((events & TriggerEvents.PowerUnplugged) != 0)
                {
                    Guid setting = AcDcPowerSource;
                    powerSourceNotificationHandle = NativeMethods.RegisterPowerSettingNotification(targetWindow, ref setting, NativeMethods.DeviceNotifyWindowHandle);
                    if (powerSourceNotificationHandle == IntPtr.Zero) throw LastError("Registering power-source notifications");
                }
                if ((events & TriggerEvents.LidOpened) != 0)
                {
                    Guid setting = LidSwitchStateChange;
                    lidNotificationHandle = NativeMethods.RegisterPowerSettingNotification(targetWindow, ref setting, NativeMethods.DeviceNotifyWindowHandle);
                    if (lidNotificationHandle == IntPtr.Zero) throw LastError("Registering lid-state notifications");
                }
                // Without hooks the monitor is ready as soon as all registrations succeed.
                if (!installInputHooks)
                {
                    Thread.VolatileWrite(ref healthy, 1);
                    return;
                }
                hookThread = new Thread(HookWorker);
                hookThread.Name = "Sentinel Trigger input monitor";
                hookThread.IsBackground = true;
                hookThread.SetApartmentState(ApartmentState.STA);
                hookThread.Start();
                // On timeout, stopping is set before Fail so that the worker, if it later finishes
                // installing, exits instead of marking itself healthy.
                if (!hookReady.WaitOne(5000))
                {
                    Interlocked.Exchange(ref stopping, 1);
                    Fail("The input monitor did not start within five seconds.");
                    StopWorker();
                }
            }
            catch (Exception ex)
            {
                Fail("Monitoring could not start: " + ex.Message);
            }
        }
        /// <summary>
        /// Capturing and Disarmed keep the generation and only Armed increments it, so any
        /// TriggerMessage posted during the previous armed period no longer matches and is ignored.
        /// </summary>
        public void SetMode(MonitorMode mode)
        {
            CheckOwner();
            if (mode != MonitorMode.Disarmed && mode != MonitorMode.Armed && mode != MonitorMode.Capturing)
                throw new ArgumentOutOfRangeException("mode");
            if (Thread.VolatileRead(ref disposed) != 0) throw new ObjectDisposedException("NativeMonitor");
            if (mode == MonitorMode.Armed && !IsHealthy)
                throw new InvalidOperationException("The event monitor is not ready.");
            // Any mode other than Disarmed ends a countdown cancellation, so Escape no longer
            // requests it.
            if (mode != MonitorMode.Disarmed) ClearArmingCancellation();
            if (mode == MonitorMode.Armed) PrepareMouseBaseline();
            long old, next;
            // Retried because the hook thread may move the gate from Armed to Capturing at the
            // same time.
            do
            {
                old = Interlocked.Read(ref gate);
                uint generation = unchecked((uint)(old >> 32));
                if (mode == MonitorMode.Armed) generation++;
                next = MakeGate(generation, mode);
            } while (Interlocked.CompareExchange(ref gate, next, old) != old);
        }

        /// <summary>
        /// Does nothing without hooks. When the cursor position cannot be read, the baseline is
        /// marked unknown, so the next move while armed triggers.
        /// </summary>
        void PrepareMouseBaseline()
        {
            if (!installInputHooks) return;
            NativeMethods.Point point;
            if (!NativeMethods.GetCursorPos(out point))
            {
                Interlocked.Exchange(ref mouseBaselineKnown, 0);
                return;
            }
            Interlocked.Exchange(ref lastMousePosition, PackPosition(point.X, point.Y));
            Interlocked.Exchange(ref mouseBaselineKnown, 1);
        }

        /// <summary>
        /// The uint cast zero-extends the mode, so it cannot spill into the generation half.
        /// </summary>
        static long MakeGate(uint generation, MonitorMode mode)
        {
            return (((long)generation) << 32) | (uint)mode;
        }

        /// <summary>
        /// Truncates to the low 32 bits, discarding the generation.
        /// </summary>
        static MonitorMode GateMode(long value)
        {
            return (MonitorMode)unchecked((int)value);
        }

        /// <summary>
        /// Returns false when disposed, not started or when the state cannot be read. Callbacks run
        /// only on a change between two known readings, and a first known reading is only recorded.
        /// An unlock disarms the gate before onSessionUnlocked runs.
        /// </summary>
        public bool RefreshSessionState()
        {
            CheckOwner();
            if (Thread.VolatileRead(ref disposed) != 0 || Thread.VolatileRead(ref started) == 0) return false;
            bool? locked = ReadCurrentSessionState();
            if (locked == null) return false;
            bool wasKnown = Thread.VolatileRead(ref sessionStateKnown) != 0;
            bool wasLocked = Thread.VolatileRead(ref sessionLocked) != 0;
            Interlocked.Exchange(ref sessionLocked, locked.Value ? 1 : 0);
            Interlocked.Exchange(ref sessionStateKnown, 1);
            // Locking, or leaving a locked state, ends any pending countdown cancellation.
            if (locked.Value || (wasKnown && wasLocked)) ClearArmingCancellation();
            if (wasKnown && wasLocked != locked.Value)
            {
                if (locked.Value) onSessionLocked();
                else { SetMode(MonitorMode.Disarmed); onSessionUnlocked(); }
            }
            return true;
        }

        bool? ReadCurrentSessionState()
        {
            try { return sessionStateReader(sessionId); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Returns true when the trigger was claimed, and false when the event is not selected, the
        /// monitor is stopping or the gate does not allow it. Input triggers need the gate Armed;
        /// hardware and session triggers also pass while Capturing, so several can be reported for
        /// one capture.
        /// </summary>
        bool TryTrigger(TriggerEvents trigger)
        {
            if ((selected & trigger) == 0 || Thread.VolatileRead(ref stopping) != 0) return false;
            long observed = Interlocked.Read(ref gate);
            MonitorMode observedMode = GateMode(observed);
            bool input = trigger == TriggerEvents.Keyboard || trigger == TriggerEvents.MouseButton || trigger == TriggerEvents.MouseMove;
            if (observedMode != MonitorMode.Armed && (observedMode != MonitorMode.Capturing || input)) return false;
            uint generation = unchecked((uint)(observed >> 32));
            long nextGate = MakeGate(generation, MonitorMode.Capturing);
            // A failed compare-exchange means another thread changed the gate. A non-input trigger
            // still proceeds if the gate is now Capturing with the same generation, because a
            // concurrent trigger already claimed it; input events give up.
            if (observedMode == MonitorMode.Armed && Interlocked.CompareExchange(ref gate, nextGate, observed) != observed)
            {
                long transitionedGate = Interlocked.Read(ref gate);
                if (input || transitionedGate != nextGate) return false;
            }
            if (!input && Thread.CurrentThread.ManagedThreadId == ownerThread)
            {
                // Session and lid notifications are sent to this same UI thread.
                // An immediate local trigger must not wait for a callback that this
                // thread can only process after SendMessage returns.
                onTrigger(trigger);
                return true;
            }
            // The generation travels in lParam, so HandleMessage can drop the message if the
            // monitor was re-armed or disarmed before it arrived.
            if (!NativeMethods.PostMessage(targetWindow, TriggerMessage, new IntPtr((int)trigger), new IntPtr((int)generation)))
                Fail("The event monitor could not deliver its trigger to the application.");
            return true;
        }

        /// <summary>
        /// Runs on the hook thread: it installs both low-level hooks, signals Start, then pumps
        /// messages, which Windows needs on this thread to call the hook procedures. WM_QUIT from
        /// StopWorker ends the loop, and the finally block removes the hooks and releases Start's
        /// wait if it was not yet released.
        /// </summary>
        void HookWorker()
        {
            bool signalled = false;
            try
            {
                hookThreadId = NativeMethods.GetCurrentThreadId();
                NativeMethods.Message msg;
                // Peeking once creates the thread's message queue, so a WM_QUIT sent by
                // PostThreadMessage from StopWorker is not lost before GetMessage runs.
                NativeMethods.PeekMessage(out msg, IntPtr.Zero, 0, 0, 0);
                // Start may already have timed out and set stopping; the second check after
                // installation covers the same race.
                if (Thread.VolatileRead(ref stopping) != 0) return;
                IntPtr module = NativeMethods.GetModuleHandle(null);
                keyboardHook = NativeMethods.SetWindowsHookEx(NativeMethods.WhKeyboardLl, keyboardCallback, module, 0);
                if (keyboardHook == IntPtr.Zero) throw LastError("Installing the keyboard monitor");
                mouseHook = NativeMethods.SetWindowsHookEx(NativeMethods.WhMouseLl, mouseCallback, module, 0);
                if (mouseHook == IntPtr.Zero) throw LastError("Installing the mouse monitor");
                if (Thread.VolatileRead(ref stopping) != 0) return;
                Thread.VolatileWrite(ref healthy, 1);
                hookReady.Set();
                signalled = true;
                while (Thread.VolatileRead(ref stopping) == 0)
                {
                    int result = NativeMethods.GetMessage(out msg, IntPtr.Zero, 0, 0);
                    // GetMessage returns -1 on error and 0 when WM_QUIT arrives.
                    if (result == -1) throw LastError("Reading input-monitor messages");
                    if (result == 0) break;
                    NativeMethods.TranslateMessage(ref msg);
                    NativeMethods.DispatchMessage(ref msg);
                }
                // Leaving the loop while stopping is unset means a WM_QUIT arrived that StopWorker
                // did not send, and this is reported as a failure.
                if (Thread.VolatileRead(ref stopping) == 0) Fail("The input-monitor thread stopped unexpectedly.");
            }
            catch (Exception ex)
            {
                if (Thread.VolatileRead(ref stopping) == 0) Fail("The input monitor failed: " + ex.Message);
            }
            finally
            {
                Thread.VolatileWrite(ref healthy, 0);
                RemoveHook(ref keyboardHook);
                RemoveHook(ref mouseHook);
                if (!signalled) hookReady.Set();
            }
        }

        /// <summary>
        /// A nonzero return swallows the key, while CallNextHookEx passes it on. Negative codes,
        /// stopping and a locked session pass everything through. While Capturing every keyboard
        /// message is swallowed; while Disarmed an Escape press is swallowed only if it requests a
        /// countdown cancellation; while Armed a key press triggers and is swallowed.
        /// </summary>
        IntPtr KeyboardHook(int code, IntPtr wParam, IntPtr lParam)
        {
            if (code < 0 || Thread.VolatileRead(ref stopping) != 0 || Thread.VolatileRead(ref sessionLocked) != 0)
                return NativeMethods.CallNextHookEx(IntPtr.Zero, code, wParam, lParam);
            try
            {
                MonitorMode observed = GateMode(Interlocked.Read(ref gate));
                if (observed == MonitorMode.Capturing) return new IntPtr(1);
                int message = wParam.ToInt32();
                // The first 32-bit field of the structure behind the hook's lParam is the
                // virtual-key code.
                if (observed == MonitorMode.Disarmed && IsKeyPress(message)
                    && lParam != IntPtr.Zero && Marshal.ReadInt32(lParam) == NativeMethods.VkEscape && TryRequestArmingCancellation())
                    return new IntPtr(1);
                // Read again because the Escape branch or another thread may have changed the
                // mode.
                observed = GateMode(Interlocked.Read(ref gate));
                if (observed == MonitorMode.Armed && IsKeyPress(message) && TryTrigger(TriggerEvents.Keyboard)) return new IntPtr(1);
                // Another thread may have started capturing in the meantime, and keys are then
                // swallowed too.
                if (GateMode(Interlocked.Read(ref gate)) == MonitorMode.Capturing) return new IntPtr(1);
            }
            catch (Exception)
            {
                Fail("The keyboard monitor could not process an input event.");
                // After an exception, keys are swallowed unless the monitor is Disarmed.
                if (GateMode(Interlocked.Read(ref gate)) != MonitorMode.Disarmed) return new IntPtr(1);
            }
            return NativeMethods.CallNextHookEx(IntPtr.Zero, code, wParam, lParam);
        }

        /// <summary>
        /// Moves the token from Listening to Requested under the lock, then posts the generation to
        /// the UI thread outside the lock. A repeated Escape after a request returns true so the
        /// key is still swallowed; with no active cancellation or a gate that is not Disarmed it
        /// returns false.
        /// </summary>
        bool TryRequestArmingCancellation()
        {
            uint generation;
            lock (armingBoundary)
            {
                if (GateMode(Interlocked.Read(ref gate)) != MonitorMode.Disarmed) return false;
                long state = Interlocked.Read(ref armingCancellation);
                int phase = unchecked((int)state);
                if (phase == CancellationRequested || phase == CancellationDelivered) return true;
                if (phase != CancellationListening) return false;
                generation = unchecked((uint)(state >> 32));
                Interlocked.Exchange(ref armingCancellation, CancellationToken(generation, CancellationRequested));
            }
            if (!NativeMethods.PostMessage(targetWindow, ArmingCancellationMessage, new IntPtr(unchecked((int)generation)), IntPtr.Zero))
                Fail("The input monitor could not deliver the countdown cancellation to the application.");
            return true;
        }

        /// <summary>
        /// While Capturing only button and wheel messages are swallowed, so the pointer can still
        /// move. While Armed, a move to a new position or a press triggers and the event is
        /// swallowed.
        /// </summary>
        IntPtr MouseHook(int code, IntPtr wParam, IntPtr lParam)
        {
            if (code < 0 || Thread.VolatileRead(ref stopping) != 0 || Thread.VolatileRead(ref sessionLocked) != 0)
                return NativeMethods.CallNextHookEx(IntPtr.Zero, code, wParam, lParam);
            try
            {
                int message = wParam.ToInt32();
                MonitorMode observed = GateMode(Interlocked.Read(ref gate));
                if (observed == MonitorMode.Capturing && IsMouseButtonMessage(message)) return new IntPtr(1);
                if (observed == MonitorMode.Armed)
                {
                    if (message == NativeMethods.WmMouseMove && (selected & TriggerEvents.MouseMove) != 0)
                    {
                        // The structure behind the hook's lParam begins with the screen point,
                        // with x at offset 0 and y at offset 4.
                        int x = Marshal.ReadInt32(lParam, 0), y = Marshal.ReadInt32(lParam, 4);
                        long next = PackPosition(x, y);
                        // The exchange marks the baseline known and returns whether it already
                        // was, so with no prior baseline any move triggers. Example: with a
                        // baseline of (100, 200), a report at (100, 200) does not trigger, but one
                        // at (101, 200) does.
                        bool known = Interlocked.Exchange(ref mouseBaselineKnown, 1) != 0;
                        long previous = Interlocked.Exchange(ref lastMousePosition, next);
                        if ((!known || previous != next) && TryTrigger(TriggerEvents.MouseMove)) return new IntPtr(1);
                    }
                    else if (IsMousePress(message) && TryTrigger(TriggerEvents.MouseButton)) return new IntPtr(1);
                }
                if (GateMode(Interlocked.Read(ref gate)) == MonitorMode.Capturing && IsMouseButtonMessage(message)) return new IntPtr(1);
            }
            catch (Exception)
            {
                Fail("The mouse monitor could not process an input event.");
                if (GateMode(Interlocked.Read(ref gate)) != MonitorMode.Disarmed) return new IntPtr(1);
            }
            return NativeMethods.CallNextHookEx(IntPtr.Zero, code, wParam, lParam);
        }

        /// <summary>
        /// Key-up messages never trigger, so releasing a key held since before arming is ignored.
        /// </summary>
        internal static bool IsKeyPress(int message) { return message == NativeMethods.WmKeyDown || message == NativeMethods.WmSysKeyDown; }
        /// <summary>
        /// Wheel messages count as presses, along with every button-down message listed.
        /// </summary>
        internal static bool IsMousePress(int message)
        {
            switch (message)
            {
                case NativeMethods.WmLeftButtonDown: case NativeMethods.WmRightButtonDown: case NativeMethods.WmMiddleButtonDown:
                case NativeMethods.WmXButtonDown: case NativeMethods.WmMouseWheel: case NativeMethods.WmMouseHorizontalWheel:
                    return true;
                default: return false;
            }
        }
        /// <summary>
        /// Inclusive range from WmLeftButtonDown to WmMouseHorizontalWheel, which also covers the
        /// button-up messages swallowed during capture.
        /// </summary>
        internal static bool IsMouseButtonMessage(int message) { return message >= NativeMethods.WmLeftButtonDown && message <= NativeMethods.WmMouseHorizontalWheel; }
        // Cursor coordinates are positions, so preserve their signed bit patterns.
        // Comparing two packed 64-bit positions detects exact motion without
        // allocation or coordinate quantization in the input hook.
        internal static long PackPosition(int x, int y) { return (((long)(uint)x) << 32) | unchecked((uint)y); }

        /// <summary>
        /// Runs on the owner thread for each window message, after default processing. Private
        /// messages are checked again against current state before any callback runs. System
        /// notifications are filtered by the selected events and mostly refresh session lock state
        /// before calling TryTrigger.
        /// </summary>
        void HandleMessage(ref Message message)
        {
            if (Thread.VolatileRead(ref disposed) != 0) return;
            if (message.Msg == TriggerMessage)
            {
                long observed = Interlocked.Read(ref gate);
                // Delivers only if the gate is still Capturing with the generation that the
                // trigger was claimed under; re-arming or disarming in between drops it.
                if (GateMode(observed) == MonitorMode.Capturing && (int)(observed >> 32) == message.LParam.ToInt32())
                    onTrigger((TriggerEvents)message.WParam.ToInt32());
            }
            else if (message.Msg == FailureMessage)
            {
                // Reads the stored text without changing it; Fail posts this message only for the
                // first failure.
                string text = Interlocked.CompareExchange(ref failure, null, null);
                if (text != null) onFailure(text);
            }
            else if (message.Msg == ArmingCancellationMessage)
            {
                // The compare-exchange from Requested to Delivered for the posted generation runs
                // the callback at most once per token and ignores a token that was cleared or
                // replaced.
                long expected = CancellationToken(unchecked((uint)message.WParam.ToInt32()), CancellationRequested);
                long delivered = CancellationToken(unchecked((uint)message.WParam.ToInt32()), CancellationDelivered);
                if (IsHealthy && !SessionIsLocked && GateMode(Interlocked.Read(ref gate)) == MonitorMode.Disarmed
                    && Interlocked.CompareExchange(ref armingCancellation, delivered, expected) == expected)
                {
                    Action callback = Interlocked.CompareExchange(ref onArmingCancellation, null, null);
                    if (callback != null) callback();
                }
            }
            else if (message.Msg == NativeMethods.WmDeviceChange)
            {
                int change = message.WParam.ToInt32();
                if ((selected & (TriggerEvents.UsbArrival | TriggerEvents.UsbRemoval)) != 0
                    && (change == NativeMethods.DbtDeviceArrival || change == NativeMethods.DbtDeviceRemoveComplete)
                    && IsUsbInterface(message.LParam))
                {
                    // Refreshing first lets an unnoticed unlock disarm the gate, and an unnoticed
                    // lock raise its callback, before the trigger is tried.
                    RefreshSessionState();
                    TryTrigger(change == NativeMethods.DbtDeviceArrival ? TriggerEvents.UsbArrival : TriggerEvents.UsbRemoval);
                }
                else if ((selected & (TriggerEvents.MonitorConnected | TriggerEvents.MonitorDisconnected)) != 0
                    && (change == NativeMethods.DbtDeviceArrival || change == NativeMethods.DbtDeviceRemoveComplete)
                    && IsDeviceInterface(message.LParam, MonitorDeviceInterface))
                {
                    RefreshSessionState();
                    TryTrigger(change == NativeMethods.DbtDeviceArrival ? TriggerEvents.MonitorConnected : TriggerEvents.MonitorDisconnected);
                }
            }
            else if (message.Msg == NativeMethods.WmWtsSessionChange && unchecked((uint)message.LParam.ToInt64()) == sessionId)
            {
                int change = message.WParam.ToInt32();
                if (change == NativeMethods.WtsSessionLock || change == NativeMethods.WtsSessionUnlock)
                {
                    RefreshSessionState();
                }
                else if (change == WtsConsoleConnect || change == WtsRemoteConnect)
                {
                    RefreshSessionState();
                    // A console connect is reported as RemoteDisconnected and a remote connect as
                    // RemoteConnected.
                    TryTrigger(change == WtsConsoleConnect ? TriggerEvents.RemoteDisconnected : TriggerEvents.RemoteConnected);
                }
            }
            else if (message.Msg == NativeMethods.WmPowerBroadcast)
            {
                int powerEvent = message.WParam.ToInt32();
                if (powerEvent == PbtApmResumeCritical || powerEvent == PbtApmResumeSuspend || powerEvent == PbtApmResumeAutomatic) TryTrigger(TriggerEvents.Resume);
                else if (powerEvent == NativeMethods.PbtPowerSettingChange) HandlePowerSetting(message.LParam);
                // Every power broadcast, including ignored ones, is answered with
                // BroadcastRequestGranted.
                message.Result = new IntPtr(NativeMethods.BroadcastRequestGranted);
            }
            else if (message.Msg == NativeMethods.WmDisplayChange)
            {
                RefreshSessionState();
                TryTrigger(TriggerEvents.DisplayChange);
            } else if(message.Msg==NativeMethods.WmQueryEndSession){message.Result=new IntPtr(NativeMethods.BroadcastRequestGranted);}
            else if (message.Msg == NativeMethods.WmEndSession && message.WParam==IntPtr.Zero && Interlocked.Exchange(ref powerPending,0)!=0)
            {
                // A wParam of zero on WM_ENDSESSION means the session is not ending; only when a
                // power request was pending does that count as a cancelled shutdown or restart.
                ClearArmingCancellation(); Action cancelled=PowerCancelled; if(cancelled!=null)cancelled(); else onFailure("Windows cancelled shutdown or restart.");
            }
        }

        static bool IsUsbInterface(IntPtr data) { return IsDeviceInterface(data, UsbDeviceInterface); }

        /// <summary>
        /// Fires only on a transition: the power source going from AC to battery, or the lid going
        /// from closed to open. Example: readings of AC then battery trigger PowerUnplugged, while
        /// battery then AC only update the state.
        /// </summary>
        void HandlePowerSetting(IntPtr data)
        {
            Guid setting; uint value;
            if (!TryReadPowerSetting(data, out setting, out value)) return;
            if (setting == AcDcPowerSource && (selected & TriggerEvents.PowerUnplugged) != 0)
            {
                if (value > PowerSourceHot) return;
                int previous = powerSourceState;
                powerSourceState = unchecked((int)value);
                if (previous == NativeMethods.PowerSourceAc && value == NativeMethods.PowerSourceBattery)
                {
                    RefreshSessionState();
                    TryTrigger(TriggerEvents.PowerUnplugged);
                }
            }
            else if (setting == LidSwitchStateChange && (selected & TriggerEvents.LidOpened) != 0)
            {
                if (value > NativeMethods.LidSwitchOpen) return;
                int previous = lidState;
                lidState = unchecked((int)value);
                if (previous == NativeMethods.LidSwitchClosed && value == NativeMethods.LidSwitchOpen)
                {
                    RefreshSessionState();
                    TryTrigger(TriggerEvents.LidOpened);
                }
            }
        }

        /// <summary>
        /// Reads a power-setting broadcast block: a 16-byte GUID, a 4-byte data length at offset 16
        /// and the data at offset 20. Only 4-byte payloads are accepted; anything else returns
        /// false with value 0.
        /// </summary>
        internal static bool TryReadPowerSetting(IntPtr data, out Guid setting, out uint value)
        {
            setting = Guid.Empty;
            value = 0;
            if (data == IntPtr.Zero) return false;
            setting = (Guid)Marshal.PtrToStructure(data, typeof(Guid));
            if (Marshal.ReadInt32(data, 16) != 4) return false;
            value = unchecked((uint)Marshal.ReadInt32(data, 20));
            return true;
        }

        /// <summary>
        /// The device broadcast header holds the size at offset 0, the device type at 4 and the
        /// class GUID at 12, so a buffer under 28 bytes cannot contain the whole GUID.
        /// </summary>
        static bool IsDeviceInterface(IntPtr data, Guid expectedClass)
        {
            if (data == IntPtr.Zero) return false;
            // Validate the advertised buffer size before reading the interface class.
            int bufferSize = Marshal.ReadInt32(data, 0);
            if (bufferSize < 28) return false;
            if (Marshal.ReadInt32(data, 4) != NativeMethods.DbtDevtypDeviceInterface) return false;
            Guid actual = (Guid)Marshal.PtrToStructure(IntPtr.Add(data, 12), typeof(Guid));
            return actual == expectedClass;
        }

        /// <summary>
        /// Default session reader; it returns null when the query fails or the flags are not a
        /// plain locked or unlocked value.
        /// </summary>
        static bool? ReadSessionState(uint currentSession)
        {
            bool locked;
            return ReadSessionLock(currentSession, out locked) ? locked : (bool?)null;
        }
        /// <summary>
        /// The buffer from WTSQuerySessionInformation is freed in the finally block on every path,
        /// and a missing entry point is treated as an unreadable state rather than thrown.
        /// </summary>
        static bool ReadSessionLock(uint currentSession, out bool locked)
        {
            locked = false; IntPtr buffer = IntPtr.Zero;
            try
            {
                uint bytes;
                if (!NativeMethods.WTSQuerySessionInformation(IntPtr.Zero, currentSession, NativeMethods.WtsSessionInfoEx, out buffer, out bytes)) return false;
                return TryParseSessionLock(buffer, bytes, currentSession, out locked);
            }
            catch (EntryPointNotFoundException) { return false; }
            finally { if (buffer != IntPtr.Zero) NativeMethods.WTSFreeMemory(buffer); }
        }
        /// <summary>
        /// Offsets come from Marshal.OffsetOf on the interop layouts, so they follow the packing
        /// those structs declare. The buffer must reach past the flags, report the expected
        /// information level and belong to the requested session.
        /// </summary>
        internal static bool TryParseSessionLock(IntPtr buffer, uint bytes, uint currentSession, out bool locked)
        {
            locked = false;
            int baseOffset = Marshal.OffsetOf(typeof(NativeMethods.WtsInfoEx), "Data").ToInt32();
            int flagsOffset = baseOffset + Marshal.OffsetOf(typeof(NativeMethods.WtsInfoExLevel1), "SessionFlags").ToInt32();
            if (buffer == IntPtr.Zero || bytes < (uint)flagsOffset + sizeof(int) || Marshal.ReadInt32(buffer, 0) != NativeMethods.WtsSessionInfoExLevel1
                || Marshal.ReadInt32(buffer, baseOffset) != unchecked((int)currentSession)) return false;
            int flags = Marshal.ReadInt32(buffer, flagsOffset);
            if (flags != NativeMethods.WtsSessionLocked && flags != NativeMethods.WtsSessionUnlocked) return false;
            locked = flags == NativeMethods.WtsSessionLocked; return true;
        }

        /// <summary>
        /// Callable from any thread. Each call clears healthy and ends any countdown cancellation,
        /// but only the first message is stored and reported. Reporting goes through the window so
        /// onFailure runs on the owner thread; without a window, or if posting fails, it runs on a
        /// thread pool thread with its exceptions swallowed.
        /// </summary>
        void Fail(string text)
        {
            ClearArmingCancellation();
            Thread.VolatileWrite(ref healthy, 0);
            if (Interlocked.CompareExchange(ref failure, text, null) != null) return;
            if (Thread.VolatileRead(ref disposed) != 0) return;
            if (targetWindow == IntPtr.Zero || !NativeMethods.PostMessage(targetWindow, FailureMessage, IntPtr.Zero, IntPtr.Zero))
                ThreadPool.QueueUserWorkItem(delegate
                {
                    if (Thread.VolatileRead(ref disposed) != 0) return;
                    try { onFailure(text); }
                    catch (Exception) { }
                });
        }

        void CheckOwner()
        {
            if (Thread.CurrentThread.ManagedThreadId != ownerThread)
                throw new InvalidOperationException("Monitor lifecycle methods must run on the owning UI thread.");
        }

        /// <summary>
        /// Posting WM_QUIT ends GetMessage in HookWorker. The join is skipped when running on the
        /// hook thread itself, which cannot wait for itself.
        /// </summary>
        void StopWorker()
        {
            Interlocked.Exchange(ref stopping, 1);
            if (hookThreadId != 0) NativeMethods.PostThreadMessage(hookThreadId, WM_QUIT, IntPtr.Zero, IntPtr.Zero);
            // If the worker misses the shutdown deadline, remove the still-installed
            // hooks from this owner thread and wake the worker again so Windows
            // cannot continue invoking a callback for a disposed monitor.
            if (hookThread != null && hookThread.IsAlive && !ReferenceEquals(Thread.CurrentThread, hookThread) && !hookThread.Join(3000))
            {
                RemoveHook(ref keyboardHook);
                RemoveHook(ref mouseHook);
                if (hookThreadId != 0) NativeMethods.PostThreadMessage(hookThreadId, WM_QUIT, IntPtr.Zero, IntPtr.Zero);
            }
        }

        /// <summary>
        /// Exchanging the field to zero first means each hook handle is unhooked at most once, even
        /// when the worker's finally block and StopWorker race.
        /// </summary>
        static void RemoveHook(ref IntPtr field)
        {
            IntPtr hook = Interlocked.Exchange(ref field, IntPtr.Zero);
            if (hook != IntPtr.Zero) NativeMethods.UnhookWindowsHookEx(hook);
        }

        /// <summary>
        /// Repeated calls return at once. The gate is cleared and healthy dropped before the worker
        /// stops, so hook callbacks still in flight stop acting; registrations are released before
        /// the window that receives them is destroyed.
        /// </summary>
        public void Dispose()
        {
            CheckOwner();
            if (Interlocked.Exchange(ref disposed, 1) != 0) return;
            ClearArmingCancellation();
            Interlocked.Exchange(ref gate, 0);
            Thread.VolatileWrite(ref healthy, 0);
            StopWorker();
            if (notificationHandle != IntPtr.Zero)
            {
                NativeMethods.UnregisterDeviceNotification(notificationHandle);
                notificationHandle = IntPtr.Zero;
            }
            if (displayNotificationHandle != IntPtr.Zero)
            {
                NativeMethods.UnregisterDeviceNotification(displayNotificationHandle);
                displayNotificationHandle = IntPtr.Zero;
            }
            if (powerSourceNotificationHandle != IntPtr.Zero)
            {
                NativeMethods.UnregisterPowerSettingNotification(powerSourceNotificationHandle);
                powerSourceNotificationHandle = IntPtr.Zero;
            }
            if (lidNotificationHandle != IntPtr.Zero)
            {
                NativeMethods.UnregisterPowerSettingNotification(lidNotificationHandle);
                lidNotificationHandle = IntPtr.Zero;
            }
            if (sessionRegistered && targetWindow != IntPtr.Zero)
            {
                NativeMethods.WTSUnRegisterSessionNotification(targetWindow);
                sessionRegistered = false;
            }
            targetWindow = IntPtr.Zero;
            if (window != null)
            {
                // Mono's DestroyHandle throws InvalidCastException for a window that belongs to no
                // Control; releasing the handle still detaches this monitor from it.
                try { window.DestroyHandle(); }
                catch (InvalidCastException) { window.ReleaseHandle(); }
                window = null;
            }
            // While the hook thread is still alive it may yet call Set, so the event is disposed
            // only once the thread has exited or was never created.
            if (hookThread == null || !hookThread.IsAlive) hookReady.Dispose();
        }

        /// <summary>
        /// Reads the error left by the last failed native call; for example, error 5 in Start gives
        /// "Registering USB device notifications failed (5): " followed by the system text for that
        /// code.
        /// </summary>
        static Win32Exception LastError(string operation)
        {
            int error = Marshal.GetLastWin32Error();
            return new Win32Exception(error, operation + " failed (" + error + "): " + new Win32Exception(error).Message);
        }

        /// <summary>
        /// Hidden window whose messages feed HandleMessage on the owner thread; handler exceptions
        /// become failures instead of escaping into the message loop.
        /// </summary>
        sealed class NotificationWindow : NativeWindow
        {
            readonly NativeMonitor owner;
            public NotificationWindow(NativeMonitor owner)
            {
                this.owner = owner;
                CreateParams parameters = new CreateParams();
                parameters.Caption = "Sentinel Trigger event receiver";
                // Popup style without the visible flag, so the window is never shown.
                parameters.Style = unchecked((int)0x80000000);
                parameters.ExStyle = 0x80; // WS_EX_TOOLWINDOW
                CreateHandle(parameters);
            }

            protected override void WndProc(ref Message message)
            {
                base.WndProc(ref message);
                try
                {
                    owner.HandleMessage(ref message);
                }
                catch (Exception ex)
                {
                    owner.Fail("The event receiver failed: " + ex.Message);
                }
            }
        }
    }
}
